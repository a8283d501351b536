using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    /// <summary>
    /// Tracking options. The flags are nullable, so null leaves a member out while an explicit
    /// false is still written. This lets a request turn a setting off rather than just leave it
    /// unchanged. The two slug strings are not length-checked here.
    /// </summary>
    [DataContract]
    public class Tracking
    {
        /// <summary>
        /// Whether to enable open tracking for the campaign.(Boolean)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "opens" )]
        public bool? Opens { get; set; }
        /// <summary>
        /// Whether to enable HTML click tracking for the campaign.(Boolean)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "html_clicks" )]
        public bool? HTMLClicks { get; set; }
        /// <summary>
        /// Whether to enable text click tracking for the campaign.(Boolean)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "text_clicks" )]
        public bool? TextClicks { get; set; }
        /// <summary>
        /// Whether to enable goal tracking for the campaign.(Booloean)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "goal_tracking" )]
        public bool? GoalTracking { get; set; }
        /// <summary>
        /// Whether to enable e-commerce tracking for the campaign.(Boolean)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "ecomm360" )]
        public bool? EComm360 { get; set; }
        /// <summary>
        /// The custom slug for Google Analytics tracking (max of 50 bytes).(String)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "google_analytics" )]
        public string GoogleAnalytics { get; set; }
        /// <summary>
        /// The custom slug for ClickTale tracking (max of 50 bytes).(String)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "clicktale" )]
        public string ClickTale { get; set; }
    }
}
