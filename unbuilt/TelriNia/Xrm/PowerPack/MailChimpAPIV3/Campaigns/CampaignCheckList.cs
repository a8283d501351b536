using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    /// <summary>
    /// Send checklist for a campaign. IsReady is a plain bool, so a false value is the default and
    /// is left out when written.
    /// </summary>
    [DataContract]
    public class CampaignCheckList
    {
        /// <summary>
        /// Whether the campaign is ready to send.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "is_ready" )]
        public bool IsReady { get; set; }
        /// <summary>
        ///  The list items that make up the overall campaign send checklist.
        ///  Possible checklist item types are: 1) A heading with the value of error means that item needs attention before the campaign can be sent. 2) A heading with value of warning indicates an optional recommended configuration. 3)A heading with value success indicates an item that's ready to go and doesn't need any additional attention.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "items" )]
        public List<CampaignCheckListItem> CheckListItems { get; set; }
    }

    /// <summary>
    /// A single checklist entry. Type is kept as a raw string and is not checked against any set of
    /// values here.
    /// </summary>
    [DataContract]
    public class CampaignCheckListItem
    {
        /// <summary>
        ///  The type of send checklist item. If the type is error the overall checklist is_ready can never be true.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "type" )]
        public string Type { get; set; }
        /// <summary>
        /// A descriptive heading for the checklist item.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "heading" )]
        public string Heading { get; set; }
        /// <summary>
        /// Detail information about the item with the current type.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "details" )]
        public string Details { get; set; }
    }
}
