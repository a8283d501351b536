using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    /// <summary>
    /// One test combination. SubjectLine, SendTime, FromName, Reply and contentDescription each
    /// hold a position in the matching list of CampaignVariateSettings. Because these are plain
    /// ints with EmitDefaultValue false, an index of 0 equals the default and is left out of the
    /// output. For example, SubjectLine = 0 writes no subject_line member, while SubjectLine = 1
    /// writes "subject_line": 1.
    /// </summary>
    [DataContract]
    public class Combination
    {
        /// <summary>
        /// A combination ID.(String)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "id" )]
        public string Id { get; set; }
        /// <summary>
        /// The index pointing to the value of the subject_lines array.(Int32)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "subject_line" )]
        public int SubjectLine { get; set; }
        /// <summary>
        /// The index pointing to the value of the send_times array.(Int32)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "send_time" )]
        public int SendTime { get; set; }
        /// <summary>
        /// The index pointing to the value of the from_names array.(Int32)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "from_name" )]
        public int FromName { get; set; }
        /// <summary>
        /// The index pointing to the value of the reply_to_addresses array.(Int32)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "reply_to" )]
        public int Reply { get; set; }
        /// <summary>
        /// The index pointing to the value of the send_times value in the contents array.(Int32)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "content_description" )]
        public int contentDescription { get; set; }
        /// <summary>
        /// The number of recipients included in this combination.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "recipients" )]
        public int Recipients { get; set; }
    }
}
