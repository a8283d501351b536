/*
 * Describes one interest of a list, linked to its category and list by id strings, with its
 * display position and subscriber count.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Interest
    {
        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string Id { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "name")]
        public string Name { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "category_id")]
        public string CategoryId { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }
        /// <summary>
        /// With EmitDefaultValue false, a 0 here or in SubscriberCount is omitted, so an interest
        /// at position 0 sends no display_order key.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "display_order")]
        public int DisplayOrder { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "subscriber_count")]
        public int SubscriberCount { get; set; }
    }
}
