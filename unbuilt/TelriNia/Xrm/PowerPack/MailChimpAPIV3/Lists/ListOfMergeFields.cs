using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    /// <summary>
    /// Wrapper for the merge field collection of one list. Only MergeFields is set up front, so
    /// code that adds to it never meets null on a new instance.
    /// </summary>
    [DataContract]
    public class ListOfMergeFields
    {
        #region Constructors
        /// <summary>
        /// A payload with no "merge_fields" key can still leave MergeFields null if the serializer
        /// skips this constructor.
        /// </summary>
        public ListOfMergeFields()
        {
            MergeFields = new List<MergeField>();
        }
        #endregion

        #region Properties
        // A dictionary of merge fields where the keys are the merge field /// tags/ mailchimp API. For example, using /// the Interests in Groups merge field type will return /// a merge value of a comma delimited string of Interests.
        [DataMember(EmitDefaultValue = false, Name = "merge_fields")]
        public List<MergeField> MergeFields { get; set; }

        // The unique id for the list.
        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        // The total number of items matching the query regardless of pagination.
        [DataMember(EmitDefaultValue = false, Name = "total_items")]
        public int TotalItems { get; set; }

        #endregion
    }

}
