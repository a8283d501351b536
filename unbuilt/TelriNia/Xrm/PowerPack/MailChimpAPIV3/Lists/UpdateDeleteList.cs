/*
 * Declares the Contact and CampaignDefaults objects that List nests under its contact and
 * campaign_defaults keys. Every member is a string with EmitDefaultValue set to false, so any
 * field left null is omitted from the serialized JSON and only the fields that were set appear.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Contact
    {
        [DataMember(EmitDefaultValue = false, Name = "company")] public string Company { get; set; }

        /// <summary>
        /// Address1 and Address2 map to separate address1 and address2 keys; an unset Address2 is
        /// left out.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "address1")] public string Address1 { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "address2")] public string Address2 { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "city")] public string City { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "state")] public string State { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "zip")] public string Zip { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "country")] public string Country { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "phone")] public string Phone { get; set; }
    }

    [DataContract]
    public class CampaignDefaults
    {
        [DataMember(EmitDefaultValue = false, Name = "from_name")] public string FromName { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "from_email")] public string FromEmail { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "subject")] public string Subject { get; set; }

        /// <summary>
        /// Stored as a plain string; no format is checked before it is serialized.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "language")] public string Language { get; set; }
    }
}
