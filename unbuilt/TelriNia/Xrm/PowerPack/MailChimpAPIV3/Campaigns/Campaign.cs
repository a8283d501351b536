/*
 * Maps a campaign payload onto data contract classes: Campaign holds the top-level fields and
 * nests Recipients, CampaignSettings and other types under their serialized names. Timestamps stay
 * raw strings. With EmitDefaultValue = false, serializing leaves out null references, zero ints
 * and null nullable flags, and a key missing on read gives the property its default value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    [DataContract]
    public class Campaign
    {
        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string CampaignId { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }
        /// <summary>
        /// Kept as the raw payload string with no date parsing here, so CreatedOn and SentOn must
        /// be parsed by whoever reads them.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "create_time")]
        public string CreatedOn { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "archive_url")]
        public string ArchiveURL { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "long_archive_url")]
        public string LongArchiveURL { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "status")]
        public CampaignStatus Status { get; set; }
        /// <summary>
        /// A non-nullable int with EmitDefaultValue = false: a count of 0 is dropped when
        /// serializing, and a missing key reads back as 0.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "emails_sent")]
        public int EmailsSent { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "send_time")]
        public string SentOn { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "content_type")]
        public CamapaignContentType ContentType { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "recipients")]
        public Recipients Recipients { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "settings")]
        public CampaignSettings Settings { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "tracking")]
        public Tracking Tracking { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "delivery_status")]
        public DeliveryStatus DeliveryStatus { get; set; }
    }

    /// <summary>
    /// Names the target list and segment of a campaign; RecipientCount of 0 is omitted on output
    /// just like EmailsSent.
    /// </summary>
    [DataContract]
    public class Recipients
    {
        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "list_name")]
        public string ListName { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "segment_text")]
        public string SegmentText { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "recipient_count")]
        public int RecipientCount { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "segment_opts")]
        public SegmentOptions Options { get; set; }
    }

    /// <summary>
    /// Per-campaign options in which most flags are bool?, so "not set" stays apart from false.
    /// </summary>
    [DataContract]
    public class CampaignSettings
    {
        [DataMember(EmitDefaultValue = false, Name = "subject_line")]
        public string Subject { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "title")]
        public string Title { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "from_name")]
        public string FromName { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "reply_to")]
        public string ReplyTo { get; set; }
        /// <summary>
        /// Three states survive here: null is omitted, while false is still written because the
        /// default of bool? is null, not false.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "use_conversation")]
        public bool? UseConversation { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "to_name")]
        public string ToName { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "folder_id")]
        public string FolderId { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "authenticate")]
        public bool? Authenticate { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "auto_footer")]
        public bool? AutoFooter { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "inline_css")]
        public bool? InlineCSS { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "auto_tweet")]
        public bool? AutoTweet { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "fb_comments")]
        public bool? FBComments { get; set; }
        /// <summary>
        /// A null list is omitted, but an empty list is still written as an empty collection.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "auto_fb_post")]
        public List<string> AutoFBPost { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "timewarp")]
        public bool? TimeWarp { get; set; }
        /// <summary>
        /// Unlike the nullable flags, a TemplateId of 0 is omitted, so an unset template and a
        /// template id of 0 look the same on the wire.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "template_id")]
        public int TemplateId { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "drag_and_drop")]
        public bool? DragAndDrop { get; set; }
    }
}
