/*
 * Holds field settings such as default country, phone and date formats and size; zero numbers and
 * null strings are not written.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Options
    {
        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "default_country")]
        public int DefaultCountry { get; set; }

        /// <summary>
        /// Property names differ from keys: PhoneType maps to phone_format and DateType maps to
        /// date_format.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "phone_format")]
        public string PhoneType { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "date_format")]
        public string DateType { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "choices")]
        public List Choices { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "size")]
        public int Size { get; set; }

        #endregion

        public Options()
        {
        }
    }
}
