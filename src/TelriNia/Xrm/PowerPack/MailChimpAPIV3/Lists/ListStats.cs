/*
 * Carries a list's subscriber, unsubscribe, cleaned and campaign counters, average and target
 * rates, and last activity dates as a data contract. Every member drops its default on
 * serialization, so counts of 0 and rates of 0.0 vanish from the output. A deserialized object
 * holds 0 or null for any key the payload lacks.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class ListStats
    {
        [DataMember(EmitDefaultValue = false, Name = "member_count")]
        public int MemberCount { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "unsubscribe_count")]
        public int UnsubscribeCount { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "cleaned_count")]
        public int CleanedCount { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "member_count_since_send")]
        public int MemberCountSinceSend { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "unsubscribe_count_since_send")]
        public int UnsubscribeCountSinceSend { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "cleaned_count_since_send")]
        public int CleanedCountSinceSend { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "campaign_count")]
        public int CampaignCount { get; set; }
        /// <summary>
        /// Dates are kept as strings rather than DateTime, so the payload's text passes through
        /// unparsed and a missing value stays null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "campaign_last_sent")]
        public string CampaignLastSent { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "merge_field_count")]
        public int MergeFieldCount { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "avg_sub_rate")]
        public double AvgSubRate { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "avg_unsub_rate")]
        public double AvgUnsubRate { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "target_sub_rate")]
        public double TargetSubRate { get; set; }
        /// <summary>
        /// These property names repeat the snake_case keys instead of using PascalCase; the Name
        /// argument, not the property name, sets the serialized key, so renaming a property leaves
        /// the JSON unchanged.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "open_rate")]
        public double open_rate { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "click_rate")]
        public double click_rate { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "last_sub_date")]
        public string last_sub_date { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "last_unsub_date")]
        public string last_unsub_date { get; set; }

    }

}
