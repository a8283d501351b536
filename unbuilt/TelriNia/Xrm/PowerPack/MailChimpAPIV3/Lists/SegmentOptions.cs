/*
 * Data contracts for segment rules. SegmentOptions pairs a match mode with a list of Condition
 * entries, and each Condition names a condition type, a field, an operator and a value. Both
 * classes keep their values in private backing fields behind plain get and set properties. Their
 * constructors create the collections up front, so rules and values can be appended without a null
 * check.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class SegmentOptions
    {
        private SegmentMatch _match;
        private List<Condition> _conditions;
        #region constructor

        public SegmentOptions()
        {            
            Conditions = new List<Condition>();
        }

        #endregion constructor

        #region Methods

        #endregion Methods

        #region Fields

        #endregion Fields

        #region Properties
        /// <summary>
        /// Json.NET writes this enum as its member name rather than its number. The member has no
        /// EmitDefaultValue setting, so it is always written, even at its default.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [DataMember(Name = "match")]
        public SegmentMatch Match
        {
            get { return _match; }
            set { _match = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "conditions")]
        public List<Condition> Conditions
        {
            get
            {
                return _conditions;
            }
            set
            {
                _conditions = value;
            }
        }

        #endregion Properties
    }

    [DataContract]
    public class Condition
    {
        private string _type;
        private string _field;
        private string _op;
        private object _value;

        #region constructor

        public Condition()
        {
            // Values is typed as object but starts as an empty List<object>, so by default a
            // condition carries an empty array; a single scalar can be assigned in its place.
            Values = new List<object>();
        }

        #endregion constructor

        #region Methods

        #endregion Methods

        #region Fields

        #endregion Fields

        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "condition_type")]
        public string Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Name = "field")]
        public string Field
        {
            get
            {
                return _field;
            }
            set
            {
                _field = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Name = "op")]
        public string Op
        {
            get
            {
                return _op;
            }
            set
            {
                _op = value;
            }
        }

        /// <summary>
        /// EmitDefaultValue is true here, unlike the other members, so a null value is written as
        /// null rather than dropped.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "value")]
        public object Values
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }
        #endregion Properties
    }
}
