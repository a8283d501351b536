namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Template reference inside campaign content.
    /// </summary>
    [DataContract]
    public class CampaignTemplate
    {
        /// <summary>
        /// The ID of an existing template to use in the campaign.
        /// </summary>
        [DataMember(Name = "id")]
        public int TemplateId { get; set; }

        /// <summary>
        /// Content for each section within a template is named in a key/value pair, with the key representing the area’s unique ID and the value containing the updated content.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "sections")]
        public object Sections { get; set; }
    }
}
