/*
 * Data contract for one checklist entry, with three strings mapped to type, heading and details.
 * Any null string is left out when serialized.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
	[DataContract]
	public class CampaignCheckListItem
	{
		[DataMember(EmitDefaultValue = false, Name = "type")]
		public string Type { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "heading")]
		public string Heading { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "details")]
		public string Details { get; set; }
	}
}
