/*
 * Carries a campaign's settings as data contracts. CampaignOptionsTemp holds the title, list id,
 * subject, sender and recipient names and the option flags, and it nests a Tracking object with
 * three flags and a CampaignContentHTML object with the text and HTML bodies. No [DataMember] here
 * sets a Name, so each serialized key matches its property name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Models
{
    [DataContract]
    public class CampaignOptionsTemp
    {
        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string ListId { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string FromEmail { get; set; }

        [DataMember]
        public string FromName { get; set; }

        [DataMember]
        public string ToName { get; set; }

        [DataMember]
        public bool AutoTweet { get; set; }

        [DataMember]
        public bool Authenticate { get; set; }

        /// <summary>
        /// This flag is nullable, unlike the others, so null can be told apart from an explicit
        /// false. The plain bool flags read as false when they are not set.
        /// </summary>
        [DataMember]
        public bool? FacebookComments { get; set; }

        [DataMember]
        public bool Ecomm360 { get; set; }

        [DataMember]
        public bool InlineCss { get; set; }

        [DataMember]
        public bool GoogleAnalytics { get; set; }

        /// <summary>
        /// No constructor is declared, so Analytics, FacebookPost, Tracking and cch all stay null
        /// until a caller assigns them.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> Analytics { get; set; }

        [DataMember]
        public List<string> FacebookPost { get; set; }

        [DataMember]
        public Tracking Tracking { get; set; }

        /// <summary>
        /// Holds both the plain-text and the HTML body. The serialized key is the odd name cch
        /// itself.
        /// </summary>
        [DataMember]
        public CampaignContentHTML cch { get; set; }
    }

    [DataContract]
    public class Tracking
    {
        [DataMember]
        public bool HtmlClicks { get; set; }

        [DataMember]
        public bool Opens { get; set; }

        [DataMember]
        public bool TextClicks { get; set; }
    }

    [DataContract]
    public class CampaignContentHTML
    {
        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public string HTML { get; set; }
    }
}
