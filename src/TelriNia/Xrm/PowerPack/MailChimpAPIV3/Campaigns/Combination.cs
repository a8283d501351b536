/*
 * Data contract for one variate combination, with a string id and six int members mapped to
 * subject line, send time, from name, reply-to, content description and recipients. Any int member
 * equal to 0 is left out when serialized, as is a null id.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
	[DataContract]
    public class Combination
    {
		[DataMember(EmitDefaultValue = false, Name = "id")]
		public string Id { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "subject_line")]
        public int SubjectLine { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "send_time")]
        public int SendTime { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "from_name")]
        public int FromName { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "reply_to")]
        public int Reply { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "content_description")]
        public int contentDescription { get; set; }

		[DataMember(EmitDefaultValue = false, Name = "recipients")]
        public int Recipients { get; set; }
    }
}
