/*
 * Carries a list's postal and phone contact details as a data contract whose members map to
 * lowercase keys such as address1 and zip.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Contact
    {
        /// <summary>
        /// Every member sets EmitDefaultValue to false, so a property left null is dropped from the
        /// serialized output; an empty string is still written.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "company")]
        public string Company { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "address1")]
        public string Address1 { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "address2")]
        public string Address2 { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "city")]
        public string City { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "state")]
        public string State { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "zip")]
        public string Zip { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "country")]
        public string Country { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "phone")]
        public string Phone { get; set; }
    }
}
