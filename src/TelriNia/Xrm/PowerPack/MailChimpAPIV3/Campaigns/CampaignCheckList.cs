/*
 * Data contract for a campaign checklist, holding a readiness flag and a list of
 * CampaignCheckListItem entries. A false flag or a null list is left out when serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
	[DataContract]
	public class CampaignCheckList
	{
		[DataMember(EmitDefaultValue = false, Name = "is_ready")]
		public bool IsReady { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "items")]
		public List<CampaignCheckListItem> CheckListItems { get; set; }
	}
}
