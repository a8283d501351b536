/*
 * Holds how a segment matches its conditions, along with the condition list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class SegmentOptions
    {
        #region Properties

        /// <summary>
        /// Written even at the enum default, as the member name text via StringEnumConverter, since
        /// EmitDefaultValue is not turned off.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [DataMember(Name = "match")]
        public SegmentMatch Match { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "conditions")]
        public List<Condition> Conditions { get; set; }

        #endregion
        
        public SegmentOptions()
        {
            Conditions = new List<Condition>();
        }
    }
}
