using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;


namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Models
{
    /// <summary>
    /// campaignOptions Object
    /// </summary>
    [DataContract]
    public class CampaignOptionsTemp
    {
        /// <summary>
        /// DataContractSerializer does not run this constructor when it deserializes, so defaults
        /// set here would not reach received objects. Analytics, FacebookPost, Tracking and cch
        /// stay null until a caller assigns them.
        /// </summary>
        public CampaignOptionsTemp() { }

        /// <summary>
        /// Title of the campaign. 
        /// </summary>
        [DataMember]
        public string Title { get; set; }

        /// <summary>
        /// List Id for members
        /// </summary>
        [DataMember]
        public string ListId { get; set; }

        /// <summary>
        /// Subject of the campaign.
        /// </summary>
        [DataMember]
        public string Subject { get; set; }

        /// <summary>
        /// An email address that forwards to verified senders.
        /// </summary>
        [DataMember]
        public string FromEmail { get; set; }

        /// <summary>
        /// The from name for the campaign message. Typically the sender's first and last name.
        /// </summary>
        [DataMember]
        public string FromName { get; set; }

        /// <summary>
        /// The to name for the campaign message. See List Merge Tags or use simple replacements like "First Name".
        /// </summary>
        [DataMember]
        public string ToName { get; set; }

        /// <summary>
        /// This is a plain bool, so an unset value is sent as false. FacebookComments below is
        /// bool? and can also be sent as null.
        /// </summary>
        [DataMember]
        public bool AutoTweet { get; set; }

        /// <summary>
        /// As with AutoTweet, an unset value is sent as false because the type is not nullable.
        /// </summary>
        [DataMember]
        public bool Authenticate { get; set; }

        /// <summary>
        /// Allow recipients to comment on campaigns through Facebook.
        /// </summary>
        [DataMember]
        public bool? FacebookComments { get; set; }

        /// <summary>
        /// Set if the campaign is using e-Commerce tracking such as google analytics.
        /// </summary>
        [DataMember]
        public bool Ecomm360 { get; set; }

        /// <summary>
        /// Set if the campaign is using inline css tracking.
        /// </summary>
        [DataMember]
        public bool InlineCss { get; set; }

        /// <summary>
        /// Set if the campaign is using google analytics tracking.
        /// </summary>
        [DataMember]
        public bool GoogleAnalytics { get; set; }

        /// <summary>
        /// google, clicktale, gaq
        /// </summary>
        [DataMember]
        public Dictionary<string, string> Analytics { get; set; }

        /// <summary>
        /// Facebook Posts.
        /// </summary>
        [DataMember]
        public List<string> FacebookPost { get; set; }

        /// <summary>
        /// tracking json
        /// </summary>
        [DataMember]
        public Tracking Tracking { get; set; }

        /// <summary>
        /// CampaignContentHTML
        /// </summary>
        [DataMember]
        public CampaignContentHTML cch { get; set; }
    }

    /// <summary>
    /// tracking Object
    /// </summary>
    [DataContract]
    public class Tracking
    {
        /// <summary>
        /// Every flag defaults to false, so a new Tracking turns all three kinds of tracking off
        /// until they are set.
        /// </summary>
        public Tracking() { }


        /// <summary>
        /// Set if the campaign is using htmlClicks tracking.
        /// </summary>
        [DataMember]
        public bool HtmlClicks { get; set; }

        /// <summary>
        /// Set if the campaign is using email opens tracking.
        /// </summary>
        [DataMember]
        public bool Opens { get; set; }

        /// <summary>
        /// Set if the campaign is using text link views tracking.
        /// </summary>
        [DataMember]
        public bool TextClicks { get; set; }
    }

    /// <summary>
    /// CampaignContentHTML Object
    /// </summary>
    [DataContract]
    public class CampaignContentHTML
    {
        /// <summary>
        /// Text and HTML stay null until assigned. Callers must handle content that has only one of
        /// the two.
        /// </summary>
        public CampaignContentHTML() { }

        /// <summary>
        /// The plain-text version of the campaign content.
        /// </summary>
        [DataMember]
        public string Text { get; set; }

        /// <summary>
        /// The raw HTML for the template.
        /// </summary>
        [DataMember]
        public string HTML { get; set; }
    }

    /// <summary>
    /// MemberInfo Object
    /// </summary>
    [DataContract]
    public class MemberInfo
    {
        /// <summary>
        /// This explicit parameterless constructor is required. C# stops generating a default
        /// constructor once other constructors are declared.
        /// </summary>
        public MemberInfo() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemberInfo" /> class.
        /// </summary>
        /// <param name="firstName">First Name</param>
        /// <param name="lastName">Last Name</param>
        /// <param name="emailAddress">Email Address</param>
        /// <param name="id">id</param>
        /// <param name="oId">oId</param>
        /// <param name="oType">oType</param>
        /// <param name="marketingGroups">Marketing Group</param>
        public MemberInfo(string mailChimpListId, int entityType, string listName, string firstName, string lastName, string emailAddress, string id, string oId, int oType,string marketingGroups)
        {
            // Several neighbouring parameters are strings (id, oId, marketingGroups and the name
            // fields). Swapping two of them at a call site still compiles and silently stores the
            // values in the wrong properties.
            MailChimpListId = mailChimpListId;
            // EntityType and OType are both int. Passing them in the wrong order is not caught by
            // the compiler either.
            EntityType = entityType;
            ListName = listName;
            FirstName = firstName;
            LastName = lastName;
            EmailAddress = emailAddress;
            Id = id;
            OId = oId;
            OType = oType;
            MarketingGroups = marketingGroups;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemberInfo" /> class.
        /// </summary>
        /// <param name="firstName">First Name</param>
        /// <param name="lastName">Last Name</param>
        /// <param name="emailAddress">Email Address</param>
        /// <param name="id">id</param>
        /// <param name="oId">oId</param>
        /// <param name="oType">oType</param>
        /// <param name="marketingGroups">Marketing Group</param>
        public MemberInfo(string firstName, string lastName, string emailAddress, string id, string oId, int oType, string marketingGroups)
        {
            // This overload leaves MailChimpListId and ListName null and EntityType at 0. Code
            // that needs the list must set those properties separately.
            FirstName = firstName;
            LastName = lastName;
            EmailAddress = emailAddress;
            Id = id;
            OId = oId;
            OType = oType;
            MarketingGroups= marketingGroups;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemberInfo" /> class.
        /// </summary>
        /// <param name="mailChimpListId">MailChimp List Id</param>
        /// <param name="entityType">Entity Type</param>
        /// <param name="listName">List Name</param>
        public MemberInfo(string mailChimpListId, int entityType, string listName)
        {
            // This list-only overload leaves all person fields null and OType at 0, so an instance
            // built here describes a list, not a member.
            MailChimpListId = mailChimpListId;
            EntityType = entityType;
            ListName = listName;
        }

        [DataMember]
        public string MailChimpListId { get; set; }
        [DataMember]
        public int EntityType { get; set; }
        [DataMember]
        public string ListName { get; set; }
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string LastName { get; set; }
        [DataMember]
        public string EmailAddress { get; set; }
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public int OType { get; set; }
        [DataMember]
        public string OId { get; set; }
        [DataMember]
        public string MarketingGroups { get; set; }
        /// <summary>
        /// No constructor creates this list, so it is null until assigned. Check for null before
        /// adding tags or iterating over them.
        /// </summary>
        [DataMember]
        public List<MergeTag> MergeTags { get; set; }
    }


    /// <summary>
    /// MergeTag Object
    /// </summary>
    [DataContract]
    public class MergeTag
    {
        /// <summary>
        /// MergeTag
        /// </summary>
        public MergeTag() { }

        /// <summary>
        /// MergeTag Name
        /// </summary>
        [DataMember]
        public string FieldName { get; set; }

        /// <summary>
        /// MergeTag Value
        /// </summary>
        [DataMember]
        public string FieldValue { get; set; }
    }


    /// <summary>
    /// OrgInfo Object
    /// </summary>
    [DataContract]
    public class OrgInfo
    {
        /// <summary>
        /// OrgInfo
        /// </summary>
        public OrgInfo() { }

        /// <summary>
        /// OrgInfo Id
        /// </summary>
        [DataMember]
        public Guid OrgInfoId { get; set; }

        /// <summary>
        /// OrgId
        /// </summary>
        [DataMember]
        public Guid OrgId { get; set; }

        /// <summary>
        /// OrgName
        /// </summary>
        [DataMember]
        public string OrgName { get; set; }

        /// <summary>
        /// Active
        /// </summary>
        [DataMember]
        public bool Active { get; set; }

        /// <summary>
        /// MailChimpAPIKey
        /// </summary>
        [DataMember]
        public string MailChimpAPIKey { get; set; }

        /// <summary>
        /// CreatedOn
        /// </summary>
        [DataMember]
        public DateTime? CreatedOn { get; set; }

        /// <summary>
        /// ModifiedOn
        /// </summary>
        [DataMember]
        public DateTime? ModifiedOn { get; set; }
    }

    /// <summary>
    /// Result Object
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [DataContract]
    public class Result<T>
    {
        /// <summary>
        /// Result
        /// </summary>
        public Result() { }

        /// <summary>
        /// Success
        /// </summary>
        [DataMember]
        public bool Success { get; set; }

        /// <summary>
        /// Message
        /// </summary>
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Data
        /// </summary>
        [DataMember]
        public T Data { get; set; }
    }

}
