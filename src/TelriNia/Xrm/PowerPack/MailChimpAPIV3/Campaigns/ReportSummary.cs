/*
 * Data contract for a campaign report summary, mapping open and click counts and their rates to
 * wire names that differ from the property names, for example TotalOpens to opens. Zero counts and
 * zero rates are left out when serialized.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
	[DataContract]
	public class ReportSummary
	{
		[DataMember(EmitDefaultValue = false, Name = "opens")]
		public int TotalOpens { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "unique_opens")]
		public int TotalUniqueOpens { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "open_rate")]
		public double OpenRate { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "clicks")]
		public int TotalClicks { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "subscriber_clicks")]
		public int TotalSubscriberClicks { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "click_rate")]
		public double ClickRate { get; set; }
	}
}
