/*
 * Data contract for a campaign's tracking options: five nullable flags plus two string settings
 * mapped to google_analytics and clicktale.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    [DataContract]
    public class Tracking
    {
		/// <summary>
		/// These flags are nullable, so EmitDefaultValue drops only null and an explicit false is
		/// still written. A plain bool set to false would be left out instead.
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "opens")]
		public bool? Opens { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "html_clicks")]
		public bool? HTMLClicks { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "text_clicks")]
		public bool? TextClicks { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "goal_tracking")]
		public bool? GoalTracking { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "ecomm360")]
		public bool? EComm360 { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "google_analytics")]
		public string GoogleAnalytics { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "clicktale")]
		public string ClickTale { get; set; }
	}
}
