/*
 * Wraps the interests of one list and category with a total count; no member suppresses defaults,
 * so nulls and a zero total_items are written.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class ListOfInterests
    {
        [DataMember(Name = "interests")]
        public List<Interest> Interests { get; set; }
        [DataMember(Name = "list_id")]
        public string ListId { get; set; }
        [DataMember(Name = "category_id")]
        public string CategoryId { get; set; }
        [DataMember(Name = "total_items")]
        public int TotalItems { get; set; }

        /// <summary>
        /// Data contract deserialization does not run this constructor, so Interests stays null
        /// when the interests key is absent.
        /// </summary>
        public ListOfInterests()
        {
            Interests = new List<Interest>();
        }
    }
}
