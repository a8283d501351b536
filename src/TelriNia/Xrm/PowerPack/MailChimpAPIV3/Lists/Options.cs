/*
 * Describes a nested options object for DataContract serialization, mapping each property to a
 * snake_case JSON key and omitting any member that still holds its default value.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Options
    {
        #region Constructors
        public Options()
        {
        
        }
        #endregion

        #region Properties
        /// <summary>
        /// A value of 0 equals the int default, so it is left out of the output.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "default_country")]
        public int DefaultCountry { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "phone_format")]
        public string PhoneType { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "date_format")]
        public string DateType { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "choices")]
        public List<string> Choices { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "size")]
        public int Size { get; set; }

        #endregion
    }
}
