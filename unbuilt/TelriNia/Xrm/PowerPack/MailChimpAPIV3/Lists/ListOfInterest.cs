/*
 * Holds a collection of Interest items for a list and category together with a total count, as
 * data contracts keyed by the JSON names given in each DataMember.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{

    [DataContract]
    public class ListOfInterests
    {
        public ListOfInterests()
        {
            // Starts Interests empty so items can be added to a new instance without a null check.
            Interests = new List<Interest>();
        }

        /// <summary>
        /// Unlike Interest, these members lack EmitDefaultValue = false, so a null ListId or a zero
        /// TotalItems is still written.
        /// </summary>
        [DataMember(Name = "interests")] public List<Interest> Interests { get; set; }

        [DataMember(Name = "list_id")] public string ListId { get; set; }

        [DataMember(Name = "category_id")] public string CategoryId { get; set; }

        [DataMember(Name = "total_items")] public int TotalItems { get; set; }
    }

    [DataContract]
    public class Interest
    {

        [DataMember(EmitDefaultValue = false, Name = "id")] public string Id { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "name")]public string Name { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "category_id")] public string CategoryId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "list_id")] public string ListId { get; set; }

        /// <summary>
        /// A DisplayOrder or SubscriberCount of 0 is dropped on serialization, so a reader sees it
        /// as absent.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "display_order")] public int DisplayOrder { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "subscriber_count")] public int SubscriberCount { get; set; }
    }
}
