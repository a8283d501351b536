/*
 * Models one list segment with its counts, timestamps and match options; zero and null members are
 * dropped on write, but Options is created at construction, so it is written unless set to null.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Segment
    {
        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "id")]
        public int Id { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "name")]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "member_count")]
        public int MemberCount { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "type")]
        public string type { get; set; }

        /// <summary>
        /// Timestamps stay as the raw text from the JSON and are not parsed into dates.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "created_at")]
        public string CreatedOn { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "updated_at")]
        public string UpdatedOn { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "options")]
        public SegmentOptions Options { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        #endregion
        
        public Segment()
        {
            // Gives callers a ready options object to fill.
            Options = new SegmentOptions();
        }
    }
}
