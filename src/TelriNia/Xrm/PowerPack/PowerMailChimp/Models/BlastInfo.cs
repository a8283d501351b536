/*
 * Holds one blast record as a serializable data contract: Guid identifiers, organization, blast
 * and campaign names, integer delivery and response counts, boolean flags, integer offsets and
 * timestamps. It has no logic of its own. Every property is an auto-property marked with
 * DataMember, so DataContractSerializer writes and reads all of them.
 */
using System;
using System.Runtime.Serialization;
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Models
{
    /// <summary>
    /// DataContract is opt-in, so a property added later without DataMember is left out of
    /// serialization. With no Name or Namespace set, the contract takes its name from the class and
    /// its namespace from the CLR namespace, so renaming or moving the class changes the serialized
    /// form.
    /// </summary>
    [DataContract]
    public class BlastInfo
    { 
        /// <summary>
        /// An unset Guid stays Guid.Empty, and a deserialized Guid.Empty cannot be told apart from
        /// one that was never assigned.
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
        /// The counts are independent ints that default to 0, and nothing in the class ties one
        /// total to another.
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

        [DataMember]
        public int SentToReportOffSet { get; set; }

        [DataMember]
        public int UnsubscribedReportOffSet { get; set; }

        [DataMember]
        public int AbuseReportOffSet { get; set; }

        /// <summary>
        /// This property is not nullable, unlike SentOn and the sync timestamps, so an unset value
        /// becomes DateTime.MinValue rather than null.
        /// </summary>
        [DataMember]
        public DateTime LastActivityOn { get; set; }

        /// <summary>
        /// Null here means no value, which is distinct from a real timestamp.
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
        /// These minute counts are stored values, not computed from the timestamps, so they do not
        /// change as time passes.
        /// </summary>
        [DataMember]
        public int MinutesSinceSynced { get; set; }

        [DataMember]
        public int MinutesSinceSent { get; set; }

        [DataMember]
        public int MinutesSinceCreated { get; set; }

        [DataMember]
        public bool ManualSyncRequest { get; set; }

        /// <summary>
        /// Like LastActivityOn, these default to DateTime.MinValue when not set.
        /// </summary>
        [DataMember]
        public DateTime CreatedOn { get; set; }

        [DataMember]
        public DateTime ModifiedOn { get; set; }
    }
}
