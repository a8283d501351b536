namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Campaign content payload; members left null are not serialized, so only the content source
    /// that was set reaches the service.
    /// </summary>
    [DataContract]
    public class CampaignContent
    {
        /// <summary>
        /// Omitted when null, so the same type serves both as a request body and as a response that
        /// carries the campaign id.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string CampaignId { get; set; }

        /// <summary>
        /// This is the plain-text content for a campaign and only works for campaigns not using the drag & drop editor.
        /// This is an optional parameter. If not given, we'll generate this automatically from the HTML content passed in.
        /// If you'd like to omit the plain-text content altogether (not recommended), pass in a single space to override our default.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "plain_text")]
        public string PlainText { get; set; }

        /// <summary>
        /// This is required for template-based campaigns. 
        /// The HTML content with merge tags for the editable areas. Note that this is the <strong>only</strong> editable content for template-based campaigns.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "html")]
        public string HTML { get; set; }

        /// <summary>
        /// This is required for template campaigns. 
        /// Specify a template_id and a sections object to optionally override template default content. 
        /// Content for each section within a template is named in a key-value pair, with the key representing the area’s unique ID and the value containing the updated content.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "template")]
        public CampaignTemplate Template { get; set; }

        /// <summary>
        /// Use this parameter to import the content from a webpage.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "url")]
        public string URL { get; set; }
    }
}
