/*
 * Data contract for a campaign's variate test settings. It holds winner selection fields, wait
 * time and test size, lists of subject lines, send times, from names, reply-to addresses and
 * contents, and a list of Combination entries. The constructor gives every list an empty instance,
 * so a new object can take items without null checks. Those empty lists are still written as empty
 * arrays, because EmitDefaultValue drops only null references, not empty collections.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    [DataContract]
    public class CampaignVariateSettings
    {
        [DataMember(EmitDefaultValue = false, Name = "winning_combination_id")]
        public string WinningCombinationId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "winning_campaign_id")]
        public string WinningCampaignId { get; set; }

        /// <summary>
        /// One of opens, clicks, total_revenue or manual.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "winner_criteria")]
        public string WinnerCriteria { get; set; }

        /// <summary>
        /// Zero values here and in TestSize are left out of the output, since zero is the int
        /// default and EmitDefaultValue is false.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "wait_time")]
        public int WaitTime { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "test_size")]
        public int TestSize { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "subject_lines")]
        public List<string> SubjectLines { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "send_times")]
        public List<string> SendTimes { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "from_names")]
        public List<string> FromNames { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "reply_to_addresses")]
        public List<string> ReplyToAddresses { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "contents")]
        public List<CampaignContent> Contents { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "combinations")]
        public List<Combination> Combination { get; set; }

        public CampaignVariateSettings()
        {
            this.Combination = new List<Combination>();
            SubjectLines = new List<string>();
            SendTimes = new List<string>();
            FromNames = new List<string>();
            ReplyToAddresses = new List<string>();
            Contents = new List<CampaignContent>();
        }
    }
}
