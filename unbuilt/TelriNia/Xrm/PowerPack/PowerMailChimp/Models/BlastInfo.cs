/*
 * Carries one record's identifiers, delivery and engagement counts, flags, offsets and timestamps
 * as a serializable data contract, with no logic of its own.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Models
{
    /// <summary>
    /// DataContract serialization is opt-in, so any property added later without DataMember is left
    /// out of the serialized form.
    /// </summary>
    [DataContract]
    public class BlastInfo
    {
        /// <summary>
        /// Guid members default to Guid.Empty when never set, and nothing here checks for that.
        /// </summary>
        [DataMember]
        public Guid PowerMCBlastInfoId { get; set; }
        [DataMember]
        public Guid PowerMCOrgInfoId { get; set; }

        [DataMember]
        public Guid OrgId { get; set; }
        [DataMember]
        public string OrgName { get; set; }

        [DataMember]
        public Guid BlastId { get; set; }
        [DataMember]
        public string BlastName { get; set; }
        [DataMember]
        public string CampaignId { get; set; }
        [DataMember]
        public string CampaignName { get; set; }
        [DataMember]
        public string TimeZoneId { get; set; }

        /// <summary>
        /// These counters are independent settable ints, starting at 0; no total is derived from
        /// the others, so TotalBounced is not computed from the soft and hard bounce counts.
        /// </summary>
        [DataMember]
        public int TotalDeliveredSuccessfully { get; set; }
        [DataMember]
        public int TotalBounced { get; set; }
        [DataMember]
        public int TotalTimeOpened { get; set; }
        [DataMember]
        public int TotalUniqueOpened { get; set; }
        [DataMember]
        public int TotalUnOpened { get; set; }
        [DataMember]
        public int TotalClicks { get; set; }
        [DataMember]
        public int TotalUniqueClicks { get; set; }
        [DataMember]
        public int TotalComplaints { get; set; }
        [DataMember]
        public int TotalUnSubscribers { get; set; }
        [DataMember]
        public int TotalSent { get; set; }
        [DataMember]
        public int TotalSoftBounced { get; set; }
        [DataMember]
        public int TotalHardBounced { get; set; }

        /// <summary>
        /// Flags start false, and no combination of them is checked here.
        /// </summary>
        [DataMember]
        public bool Scheduled { get; set; }
        [DataMember]
        public bool SentRequired { get; set; }
        [DataMember]
        public bool SoftBouncesRequired { get; set; }
        [DataMember]
        public bool HardBouncesRequired { get; set; }
        [DataMember]
        public bool OpensRequired { get; set; }
        [DataMember]
        public bool ClicksRequired { get; set; }
        [DataMember]
        public bool UnsubscribedRequired { get; set; }
        [DataMember]
        public bool ComplaintsRequired { get; set; }

        [DataMember]
        public bool BlastSent { get; set; }
        [DataMember]
        public bool BlastScheduled { get; set; }

        /// <summary>
        /// Offsets are plain ints, starting at 0, with no range check.
        /// </summary>
        [DataMember]
        public int SentToReportOffSet { get; set; }
        [DataMember]
        public int UnsubscribedReportOffSet { get; set; }
        [DataMember]
        public int AbuseReportOffSet { get; set; }
        /// <summary>
        /// Being non-nullable, an unset value here is DateTime.MinValue rather than null.
        /// </summary>
        [DataMember]
        public DateTime LastActivityOn { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays null instead of DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime? SentOn { get; set; }
        [DataMember]
        public DateTime? SyncedOn { get; set; }
        [DataMember]
        public DateTime? CRMSyncedOn { get; set; }

        [DataMember]
        public string MailChimpAPIKey { get; set; }
        [DataMember]
        public bool Processing { get; set; }
        [DataMember]
        public int ProcessingErrorCount { get; set; }
        [DataMember]
        public bool Processed { get; set; }

        /// <summary>
        /// These minute counts are stored values, not computed from the dates in this class, so
        /// they do not change as time passes.
        /// </summary>
        [DataMember]
        public int MinutesSinceSynced { get; set; }
        [DataMember]
        public int MinutesSinceSent { get; set; }
        [DataMember]
        public int MinutesSinceCreated { get; set; }

        /// <summary>
        /// Non-nullable like LastActivityOn, so an unset value is DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime CreatedOn { get; set; }
        [DataMember]
        public DateTime ModifiedOn { get; set; }
    }
}
