/*
 * Holds one segment rule as JSON; unset string keys are dropped on write, but value is written
 * even when null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Condition
    {
        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "condition_type")]
        public string Type { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "field")]
        public string Field { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "op")]
        public string Op { get; set; }

        [DataMember(EmitDefaultValue = true, Name = "value")]
        public object Values { get; set; }

        #endregion
        
        public Condition()
        {
            // Starts as an empty list, so value is written as [] until replaced.
            Values = new List<object>();
        }
    }
}
