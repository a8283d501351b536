/*
 * Data contract for a campaign's delivery status, with two flags, a status string and sent and
 * canceled counts. False flags, zero counts and a null status are all left out when serialized.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
	[DataContract]
	public class DeliveryStatus
	{
		[DataMember(EmitDefaultValue = false, Name = "enabled")]
		public bool Enabled { get; set; }
	
		[DataMember(EmitDefaultValue = false, Name = "can_cancel")]
		public bool CanCancel { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "status")]
		public string Status { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "emails_sent")]
		public int EmailsSent { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "emails_canceled")]
		public int EmailsCanceled { get; set; }
	}
}
