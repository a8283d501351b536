/*
 * Filter criteria for campaign queries, serialized under snake_case names such as since_send_time;
 * a null Type or Status is left out of output.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class CampaignFilters
    {
        [DataMember(EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// DateTime can never be null, so EmitDefaultValue = false drops a date only when it equals
        /// default(DateTime), midnight of 0001-01-01; any other value, including one never set
        /// deliberately, is written.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "since_send_time")]
        public DateTime SendSince { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "before_send_time")]
        public DateTime SendBefore { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "since_create_time")]
        public DateTime CreatedSince { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "before_create_time")]
        public DateTime CreatedBefore { get; set; }
    }
}
