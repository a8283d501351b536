/*
 * Data contract for one segment: a numeric id, name, member count, type, timestamps as strings,
 * list id and a nested SegmentOptions that holds the matching rules.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Segment
    {
        #region constructor

        public Segment()
        {
            // Options starts non-null so conditions can be added at once. As a result it is always
            // written unless it is set to null.
            Options = new SegmentOptions();
        }

        #endregion constructor

        #region Methods

        #endregion Methods

        #region Fields

        #endregion Fields

        #region Properties

        /// <summary>
        /// Id is an int, so an id of 0 counts as unset and is omitted.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "id")]
        public int Id { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "name")]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "member_count")]
        public int MemberCount { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "type")]
        public string type { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "created_at")]
        public string CreatedOn { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "updated_at")]
        public string UpdatedOn { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "options")]
        public SegmentOptions Options { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        #endregion Properties
    }

}
