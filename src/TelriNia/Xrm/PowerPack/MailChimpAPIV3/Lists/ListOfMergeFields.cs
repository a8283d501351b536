/*
 * Wraps a page of merge fields for one list with the list id and total count; a zero total or a
 * null id is left out when written.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class ListOfMergeFields
    {
        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "merge_fields")]
        public List<MergeField> MergeFields { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "total_items")]
        public int TotalItems { get; set; }

        #endregion

        public ListOfMergeFields()
        {
            // Non-null so callers can add fields at once.
            MergeFields = new List<MergeField>();
        }
    }
}
