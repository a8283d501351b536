/*
 * Holds the interest categories of a list plus a total count, with ListOfInterestCategories
 * wrapping InterestCategory items; each category's Type goes through the Newtonsoft
 * StringEnumConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class ListOfInterestCategories
    {
        public ListOfInterestCategories()
        {
            // Starts the collection empty so categories can be added to a new instance without a
            // null check.
            InterestCategories = new List<InterestCategory>();
        }

        [DataMember(Name = "list_id")] public string ListId { get; set; }

        [DataMember(Name = "categories")] public List<InterestCategory> InterestCategories { get; set; }

        [DataMember(Name = "total_items")] public int TotalItems { get; set; }
    }

    [DataContract]
    public class InterestCategory
    {
        [DataMember(EmitDefaultValue = false, Name = "id")] public string Id { get; set; }

        /// <summary>
        /// The wire key is title, not name, so this property's name differs from its JSON key.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "title")]public string Name { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "list_id")] public string ListId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "display_order")] public int DisplayOrder { get; set; }


        /// <summary>
        /// StringEnumConverter makes Newtonsoft write and read the enum member's name instead of
        /// its number; without EmitDefaultValue = false a value of 0 is still written.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [DataMember(Name = "type")]
        public InterestCategoryType Type { get; set; }
    }
}
