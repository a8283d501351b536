using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    [DataContract]
    public class ListOfCampaigns
    {
        /// <summary>
        /// DataContractSerializer does not run constructors when it reads JSON. So this list is
        /// only pre-filled for instances built in code, and a deserialized result with no
        /// "campaigns" field keeps Campaigns null.
        /// </summary>
        public ListOfCampaigns()
        {
            Campaigns = new List<Campaign>();
        }

        /// <summary>
        /// Without EmitDefaultValue = false, a null list is written as an explicit null rather than
        /// left out.
        /// </summary>
        [DataMember(Name = "campaigns")]
        public List<Campaign> Campaigns { get; set; }

        /// <summary>
        /// This field is always written, including zero, because it does not turn off default
        /// values. Other counts in this file do turn them off.
        /// </summary>
        [DataMember(Name = "total_items")]
        public int TotalItems { get; set; }
    }

    /// <summary>
    /// Every member turns off default values, so a partly filled Campaign serializes only the
    /// fields that were set. The catch is that value-type members set to 0 or to their enum's zero
    /// value are dropped too, the same as unset ones.
    /// </summary>
    [DataContract]
    public class Campaign
    {
        /// <summary>
        /// A string that uniquely identifies this campaign.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string CampaignId { get; set; }

        /// <summary>
        /// The type of campaign (see Type).
        /// </summary>
        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        /// <summary>
        /// The date and time the campaign was created in ISO 8601 format.
        /// </summary>
        [DataMember(Name = "create_time", EmitDefaultValue = false)]
        public string CreatedOn { get; set; }

        /// <summary>
        /// The link to the campaign's archive version.
        /// </summary>
        [DataMember(Name = "archive_url", EmitDefaultValue = false)]
        public string ArchiveURL { get; set; }

        /// <summary>
        /// The original link to the campaign's archive version.
        /// </summary>
        [DataMember(Name = "long_archive_url", EmitDefaultValue = false)]
        public string LongArchiveURL { get; set; }

        /// <summary>
        /// The current status of the campaign.
        /// </summary>
        [DataMember(Name = "status", EmitDefaultValue = false)]
        public CampaignStatus Status { get; set; }

        /// <summary>
        /// The total number of emails sent for this campaign.
        /// </summary>
        [DataMember(Name = "emails_sent", EmitDefaultValue = false)]
        public int EmailsSent { get; set; }

        /// <summary>
        /// Date (in GMT) that mail was sent for the campaign. Empty unless the campaign is currently sending or has been sent.
        /// </summary>
        [DataMember(Name = "send_time", EmitDefaultValue = false)]
        public string SentOn { get; set; }

        /// <summary>
        /// Content type, how the content was created.
        /// </summary>
        [DataMember(Name = "content_type", EmitDefaultValue = false)]
        public CamapaignContentType ContentType { get; set; }

        /// <summary>
        /// Null leaves the whole "recipients" object out of the output.
        /// </summary>
        [DataMember(Name = "recipients", EmitDefaultValue = false)]
        public Recipients Recipients { get; set; }

        /// <summary>
        /// A table of settings for this campaign.
        /// </summary>
        [DataMember(Name = "settings", EmitDefaultValue = false)]
        public CampaignSettings Settings { get; set; }

        /// <summary>
        /// The tracking options for the campaign, and the states of each.
        /// </summary>
        [DataMember(Name = "tracking", EmitDefaultValue = false)]
        public Tracking Tracking { get; set; }

        /// <summary>
        /// Null leaves "delivery_status" out, so reading a campaign without that field gives null,
        /// not an empty object.
        /// </summary>
        [DataMember(Name = "delivery_status", EmitDefaultValue = false)]
        public DeliveryStatus DeliveryStatus { get; set; }
    }

    /// <summary>
    /// RecipientCount is a plain int with default values turned off. A count of 0 is never written
    /// and cannot be told apart from a missing count.
    /// </summary>
    [DataContract]
    public class Recipients
    {
        /// <summary>
        /// The unique list id for the campaign's recipients.
        /// </summary>
        [DataMember(Name = "list_id", EmitDefaultValue = false)]
        public string ListId { get; set; }

        /// <summary>
        /// The name of the list the campaign was sent to.
        /// </summary>
        [DataMember(Name = "list_name", EmitDefaultValue = false)]
        public string ListName { get; set; }

        /// <summary>
        /// Text of the segment used for the campaign.
        /// </summary>
        [DataMember(Name = "segment_text", EmitDefaultValue = false)]
        public string SegmentText { get; set; }

        /// <summary>
        /// Count of the recipients on the associated list.
        /// </summary>
        [DataMember(Name = "recipient_count", EmitDefaultValue = false)]
        public int RecipientCount { get; set; }

        /// <summary>
        /// This maps the "segment_opts" JSON name to a property named Options. Renaming the
        /// property does not change the wire name.
        /// </summary>
        [DataMember(Name = "segment_opts", EmitDefaultValue = false)]
        public SegmentOptions Options { get; set; }
    }

    /// <summary>
    /// A table of settings for this campaign.
    /// </summary>
    [DataContract]
    public class CampaignSettings
    {
        /// <summary>
        /// The JSON name is "subject_line", not "subject". Only the DataMember name decides what is
        /// sent.
        /// </summary>
        [DataMember(Name = "subject_line", EmitDefaultValue = false)]
        public string Subject { get; set; }

        /// <summary>
        /// "title" is a separate field from the subject line. Null leaves it out of the output.
        /// </summary>
        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title { get; set; }

        /// <summary>
        /// The 'from' name on the campaign (not an email address).
        /// </summary>
        [DataMember(Name = "from_name", EmitDefaultValue = false)]
        public string FromName { get; set; }

        /// <summary>
        /// The reply-to email address for the campaign.
        /// </summary>
        [DataMember(Name = "reply_to", EmitDefaultValue = false)]
        public string ReplyTo { get; set; }

        /// <summary>
        /// Whether the campaign uses conversation.
        /// </summary>
        [DataMember(Name = "use_conversation", EmitDefaultValue = false)]
        public bool? UseConversation { get; set; }

        /// <summary>
        /// The campaign's custom 'to' name. Typically the first name field merge tag.
        /// </summary>
        [DataMember(Name = "to_name", EmitDefaultValue = false)]
        public string ToName { get; set; }

        /// <summary>
        /// If the campaign is listed in a folder, the id for that folder.
        /// </summary>
        [DataMember(Name = "folder_id", EmitDefaultValue = false)]
        public string FolderId { get; set; }

        /// <summary>
        /// Whether MailChimp authenticated the campaign.
        /// </summary>
        [DataMember(Name = "authenticate", EmitDefaultValue = false)]
        public bool? Authenticate { get; set; }

        /// <summary>
        /// Automatically append Comapny, list.CompanyAddresss, list.Address2, list.City, list.State, list.Zip, list.Country
        /// and list.ListName to the footer of the campaign.
        /// </summary>
        [DataMember(Name = "auto_footer", EmitDefaultValue = false)]
        public bool? AutoFooter { get; set; }

        /// <summary>
        /// Automatically inline the CSS included with the campaign content.
        /// </summary>
        [DataMember(Name = "inline_css", EmitDefaultValue = false)]
        public bool? InlineCSS { get; set; }
        
        /// <summary>
        /// Automatically tweet a link to the campaign archive page when the campaign is sent.
        /// </summary>
        [DataMember(Name = "auto_tweet", EmitDefaultValue = false)]
        public bool? AutoTweet { get; set; }
        
        /// <summary>
        /// Allows Facebook comments on the campaign.
        /// </summary>
        [DataMember(Name = "fb_comments", EmitDefaultValue = false)]
        public bool? FBComments { get; set; }
        
        /// <summary>
        /// Automatically post the campaign to a Facebook page when the campaign is sent.
        /// </summary>
        [DataMember(Name = "auto_fb_post", EmitDefaultValue = false)]
        public List<string> AutoFBPost { get; set; }
        
        /// <summary>
        /// Allow Timewarp for sending this campaign.
        /// </summary>
        [DataMember(Name = "timewarp", EmitDefaultValue = false)]
        public bool? TimeWarp { get; set; }

        /// <summary>
        /// This is a plain int with default values turned off. A TemplateId of 0 is never sent, so
        /// 0 means "no template" on the wire.
        /// </summary>
        [DataMember(Name = "template_id", EmitDefaultValue = false)]
        public int TemplateId { get; set; }

        /// <summary>
        /// Being nullable, null leaves this field out. An explicit false is still written, because
        /// false is not the default of bool?. The other bool? settings above follow the same rule.
        /// </summary>
        [DataMember(Name = "drag_and_drop", EmitDefaultValue = false)]
        public bool? DragAndDrop { get; set; }
    }
}
