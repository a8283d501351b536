using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    /// <summary>
    /// Data contract for the A/B test settings of a campaign. Members are matched by their Name
    /// values, not by property names. With EmitDefaultValue false, a member left at its default
    /// (null, 0) is left out when the object is serialized.
    /// </summary>
    [DataContract]
    public class CampaignVariateSettings
    {
        /// <summary>
        /// The combination id for the winning campaign.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "winning_combination_id" )]
        public string WinningCombinationId { get; set; }
        /// <summary>
        /// The campaign id for the winning campaign.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "winning_campaign_id" )]
        public string WinningCampaignId { get; set; }
        /// <summary>
        ///The combination that performs the best after the "wait_time" has elapsed.
        ///Possible Values:
        ///opens
        ///clicks
        ///total_revenue
        ///manual
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "winner_criteria" )]
        public string WinnerCriteria { get; set; }
        /// <summary>
        /// The time, in hours, to wait to pick the winning campaign.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "wait_time" )]
        public int WaitTime { get; set; }
        /// <summary>
        /// The percentage of recipients to send the test combinations to. This must be an integer between 10 and 100.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "test_size" )]
        public int TestSize { get; set; }
        /// <summary>
        /// The possible subject lines to test.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "subject_lines" )]
        public List<string> SubjectLines { get; set; }
        /// <summary>
        /// The possible send times to test.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "send_times" )]
        public List<string> SendTimes { get; set; }
        /// <summary>
        /// The possible from names to test.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "from_names" )]
        public List<string> FromNames { get; set; }
        /// <summary>
        /// The possible reply-to addresses to test.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "reply_to_addresses" )]
        public List<string> ReplyToAddresses { get; set; }
        /// <summary>
        /// The possible content sections to test.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "contents" )]
        public List<CampaignContent> Contents { get; set; }
        /// <summary>
        /// List of combination id that make up the test.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "combinations" )]
        public List<Combination> Combination { get; set; }

        /// <summary>
        /// Every list starts empty rather than null, so callers can add test values without
        /// checking for null first.
        /// </summary>
        public CampaignVariateSettings()
        {
            // An empty list is not a default value, so it is still written as an empty array. Only
            // a list set back to null is left out.
            Combination = new List<Combination>();
            // DataContractSerializer does not run this constructor when reading data, so a list
            // missing from the input stays null after deserialization.
            SubjectLines = new List<string>();
            SendTimes = new List<string>();
            FromNames = new List<string>();
            ReplyToAddresses = new List<string>();
            Contents = new List<CampaignContent>();
        }
    }
}
