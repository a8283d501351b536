/*
 * Holds a list's default sender name, sender address, subject and language as a data contract;
 * each property maps to a snake_case key and is left out of the output while null.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class CampaignDefaults
    {
        [DataMember(EmitDefaultValue = false, Name = "from_name")]
        public string FromName { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "from_email")]
        public string FromEmail { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "subject")]
        public string Subject { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "language")]
        public string Language { get; set; }
    }
}
