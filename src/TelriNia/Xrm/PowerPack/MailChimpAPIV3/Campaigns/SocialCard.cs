/*
 * Data contract for a campaign social card with image URL, description and title strings; null
 * values are left out when serialized.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
	[DataContract]
	public class SocialCard
	{
		[DataMember(EmitDefaultValue = false, Name = "image_url")]
		public string ImageURL { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "description")]
		public string Description { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "title")]
		public string Title { get; set; }
	}
}
