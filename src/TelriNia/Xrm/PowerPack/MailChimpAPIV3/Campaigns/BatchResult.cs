/*
 * Holds one batch operation's outcome, read through DataContract serialization; each property maps
 * a snake_case key such as status_code, and a null property is left out of written output.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    using System.Runtime.Serialization;

    [DataContract]
    public class BatchResult
    {
        [DataMember(EmitDefaultValue = false, Name = "status_code")]
        public string StatusCode { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "operation_id")]
        public string OperationId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "response")]
        public string Response { get; set; }
    }
}
