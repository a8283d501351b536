using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    /// <summary>
    /// Report summary figures. Zero counts and zero rates equal their defaults, so they are left
    /// out when written and read back as 0 when missing.
    /// </summary>
    [DataContract]
    public class ReportSummary
    {
        /// <summary>
        /// The total number of opens for a campaign.(Int32)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "opens" )]
        public int TotalOpens { get; set; }
        /// <summary>
        /// The total number of opens not counting multiple opens for the same email address.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "unique_opens" )]
        public int TotalUniqueOpens { get; set; }
        /// <summary>
        /// The open rate (open_rate : number) A floating point number (0.00-1.00) representing the percentage of recipients who opened a campaign. Divide by 100 to get the percentage.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "open_rate" )]
        public double OpenRate { get; set; }
        /// <summary>
        ///The total number of clicks for an campaign
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "clicks" )]
        public int TotalClicks { get; set; }
        /// <summary>
        /// The number of unique subscriber clicks.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "subscriber_clicks" )]
        public int TotalSubscriberClicks { get; set; }
        /// <summary>
        /// Rate of clicks as a double. It has the same default handling as OpenRate, so a rate of
        /// 0.0 is not written.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "click_rate" )]
        public double ClickRate { get; set; }
    }
}
