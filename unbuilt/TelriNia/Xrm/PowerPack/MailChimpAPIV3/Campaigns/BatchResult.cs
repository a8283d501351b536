/*
 * Data contract for one batch operation result, mapping the snake_case JSON keys;
 * EmitDefaultValue=false leaves null strings out of serialized output.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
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
