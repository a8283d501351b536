/*
 * Defines data-contract classes that map JSON bodies for lists, list statistics, templates and
 * members to C# properties. Each class is marked [DataContract], so only its [DataMember]
 * properties are read or written, and each member's Name gives the snake_case JSON key regardless
 * of the C# property name. The classes only store values: ListOfTemplates and ListOfMembers wrap a
 * collection together with a total_items count, and ListFilter carries date bounds. Every member
 * except TemplateContent.Sections sets EmitDefaultValue = false, so zero, false, null and
 * DateTime.MinValue values are left out when an object is written.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    /// <summary>
    /// Per-list counters and rates; the C# names differ in casing, but the JSON keys come only from
    /// each Name value.
    /// </summary>
    [DataContract]
    public class ListStats
    {
        #region Properties

        /// <summary>
        /// Because EmitDefaultValue is false, a real count of 0 is dropped on output just like an
        /// unset one, so a reader sees no difference between the two.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "member_count")]
        public int MemberCount {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "unsubscribe_count")]
        public int UnsubscribeCount {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "cleaned_count")]
        public int CleanedCount {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "member_count_since_send")]
        public int MemberCountSinceSend {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "unsubscribe_count_since_send")]
        public int UnsubscribeCountSinceSend {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "cleaned_count_since_send")]
        public int CleanedCountSinceSend {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "campaign_count")]
        public int CampaignCount {
           get;
            set;
        }

        /// <summary>
        /// Kept as the raw JSON string rather than a DateTime, so no date parsing happens here and
        /// any text format passes through unchanged.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "campaign_last_sent")]
        public string CampaignLastSent {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "merge_field_count")]
        public int MergeFieldCount {
           get;
            set;
        }

        /// <summary>
        /// Rates are doubles, so 0.0 counts as the default and is omitted on output.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "avg_sub_rate")]
        public double AvgSubRate {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "avg_unsub_rate")]
        public double AvgUnsubRate {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "target_sub_rate")]
        public double TargetSubRate {
          get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "open_rate")]
        public double open_rate {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "click_rate")]
        public double click_rate {
          get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "last_sub_date")]
        public string last_sub_date
        {
            get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "last_unsub_date")]
        public string last_unsub_date
        {
            get;
            set;
        }
        #endregion

    }

    /// <summary>
    /// Date bounds for selecting lists; any bound left unset stays DateTime.MinValue, which
    /// EmitDefaultValue = false drops, so only the bounds actually assigned are written.
    /// </summary>
    [DataContract]
    public class ListFilter
    {
        [DataMember(EmitDefaultValue = false, Name = "since_campaign_last_sent")]
        public DateTime LastTimeCampaignSentSince {
            get;
            set;
        }


        [DataMember(EmitDefaultValue = false, Name = "before_campaign_last_sent")]
        public DateTime LastTimeCampaignSentBefore {
            get;
            set;
        }


        [DataMember(EmitDefaultValue = false, Name = "since_create_time")]
        public DateTime CreatedSince {
           get;
            set;
        }


        [DataMember(EmitDefaultValue = false, Name = "before_create_time")]
        public DateTime CreatedBefore {
           get;
            set;
        }


    }

    [DataContract]
    public class ListOfTemplates
    {
        /// <summary>
        /// Runs only when the object is created in code; data-contract deserialization does not
        /// call constructors, so a response without a "templates" key leaves Templates null.
        /// </summary>
        public ListOfTemplates()
        {
            this.Templates = new List<Template>();
        }
        [DataMember(EmitDefaultValue = false, Name = "templates")]
        public List<Template> Templates 
		{ 
            get; 
            set;
        }

        /// <summary>
        /// Read straight from the JSON and not computed from Templates.Count, so the two can
        /// differ.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "total_items")]
        public int TotalItems
        {
            get;
            set;
        }

    }
    /// <summary>
    /// Id is an int while FolderId and the date fields are strings, so each value keeps the JSON
    /// type its key carries.
    /// </summary>
    [DataContract]
    public class Template
    {
        [DataMember(EmitDefaultValue = false, Name = "id")]
        public int Id
        {
            get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "type")]
        public TemplateType Type
        {
            get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "name")]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// A false flag equals the bool default and is left out on output, so false and unset are
        /// written the same way.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "drag_and_drop")]
        public bool DragAndDrop
        {
            get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "responsive")]
        public bool Responsive
        {
            get;
            set;
        }


        [DataMember(EmitDefaultValue = false, Name = "category")]
        public string Category 
		{
		get; 
		set;
		}

        [DataMember(EmitDefaultValue = false, Name = "date_created")]
        public string CreatedOn
        {
            get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "created_by")]
        public string CreatedBy
        {
            get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "active")]
        public bool Active 
		{
		get; 
		set;
		}

        [DataMember(EmitDefaultValue = false, Name = "folder_id")]
        public string FolderId {
           get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "thumbnail")]
        public string Thumbnail
        {
            get;
            set;
        }


        [DataMember(EmitDefaultValue = false, Name = "share_url")]
        public string ShareURL {
          get;
            set;
        }
    }

    /// <summary>
    /// Sections is typed as object, so the content keeps whatever shape it is given, with no fixed
    /// contract.
    /// </summary>
    [DataContract]
    public class TemplateContent
    {
        /// <summary>
        /// Unlike every other member here, EmitDefaultValue is left at its default, so a null
        /// Sections is still written as "sections": null.
        /// </summary>
        [DataMember(Name = "sections")]
        public object Sections
        {
            get;
            set;
        }
    }


    [DataContract]
    public class ListOfMembers
    {
        /// <summary>
        /// As with ListOfTemplates, this initialisation applies only to instances built in code; a
        /// deserialized object whose JSON has no "members" key keeps Members null.
        /// </summary>
        public ListOfMembers()
        {
            this.Members = new List<Member>();
        }
        [DataMember(EmitDefaultValue = false, Name = "members")]
        public List<Member> Members
        {
            get;
            set;
        }

        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId
        {
            get;
            set;
        }

        /// <summary>
        /// Taken from the JSON rather than counted from Members, so it need not match
        /// Members.Count.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "total_items")]
        public int TotalItems
        {
            get;
            set;
        }

    }

}
