/*
 * Holds date bounds on when a campaign was last sent and when a list was created, serialized as a
 * data contract.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class ListFilter
    {
        /// <summary>
        /// DateTime cannot be null, so an unset bound stays at its default, DateTime.MinValue, and
        /// EmitDefaultValue false leaves it out of the output.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "since_campaign_last_sent")]
        public DateTime LastTimeCampaignSentSince { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "before_campaign_last_sent")]
        public DateTime LastTimeCampaignSentBefore { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "since_create_time")]
        public DateTime CreatedSince { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "before_create_time")]
        public DateTime CreatedBefore { get; set; }
    }

}
