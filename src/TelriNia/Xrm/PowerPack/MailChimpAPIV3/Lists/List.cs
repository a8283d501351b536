/*
 * Defines the data contracts for list data: ListOfLists wraps a set of List items with a total
 * count, List holds one list's settings, contact and stats, and ListOfInterestCategories wraps the
 * InterestCategory entries of one list. Every property is a plain get/set over a backing field,
 * and each DataMember Name sets the serialized key, which can differ from the property name, as
 * title maps to Name. The two wrapper classes write every member even at default values, while
 * List and InterestCategory drop defaults except for the category type. Collections are created in
 * constructors, so a fresh object starts with empty lists rather than null.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Wrapper for a set of lists; nothing ties TotalItems to Lists.Count, so the two can differ.
    /// </summary>
    [DataContractAttribute]
    public class ListOfLists
    {
        private List<List> ListsField;
        private int TotalItemsField;

        public ListOfLists()
        {
            // Starts Lists empty so items can be added at once; an empty list is still written as
            // an empty array.
            this.Lists = new List<List>();
        }

        /// <summary>
        /// No EmitDefaultValue setting here, so the lists key is written even when the property is
        /// null, as a null value.
        /// </summary>
        [DataMemberAttribute(Name="lists")]
        public List<List> Lists
        {
            get
            {
                return this.ListsField;
            }
            set
            {
                this.ListsField = value;
            }
        }

        /// <summary>
        /// Written even at 0; the value is whatever was assigned or read and is never computed from
        /// Lists.Count.
        /// </summary>
        [DataMemberAttribute(Name="total_items")]
        public int TotalItems
        {
            get
            {
                return this.TotalItemsField;
            }
            set
            {
                this.TotalItemsField = value;
            }
        }
    }
}

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// One list's settings; every member omits its default on write, so a List built with only Name
    /// set writes just name plus the empty modules array.
    /// </summary>
    [DataContractAttribute]
    public class List
    {
        private string IdField;
        private string NameField;
        private Contact ContactField;
        private string PermissionReminderField;
        private bool UseArchiveBarField;
        private CampaignDefaults CampaignDefaultsField;
        private string NotifyOnSubscribeField;
        private string NotifyOnUnsubscribeField;
        private string CreatedOnField;
        private int ListRatingField;
        private bool EmailTypeOptionField;
        private string SubscribeURLShortField;
        private string SubscribeURLLongField;
        private string BeamerAddressField;
        private string VisibilityField;
        private System.Collections.Generic.List<object> ModulesField;
        private ListStats StatsField;

        public List()
        {
            // Only Modules is created up front; Contact, CampaignDefaults and Stats start null and
            // stay out of the output until assigned.
            this.Modules = new System.Collections.Generic.List<object>();
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="id")]
        public string Id
        {
            get
            {
                return this.IdField;
            }
            set
            {
                this.IdField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="name")]
        public string Name
        {
            get
            {
                return this.NameField;
            }
            set
            {
                this.NameField = value;
            }
        }

        /// <summary>
        /// Reuses the Contact contract from the parent namespace for the list's address block.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="contact")]
        public Contact Contact
        {
            get
            {
                return this.ContactField;
            }
            set
            {
                this.ContactField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="permission_reminder")]
        public string PermissionReminder
        {
            get
            {
                return this.PermissionReminderField;
            }
            set
            {
                this.PermissionReminderField = value;
            }
        }

        /// <summary>
        /// A false UseArchiveBar is dropped on write because false is the bool default, so only
        /// true ever appears under use_archive_bar.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="use_archive_bar")]
        public bool UseArchiveBar
        {
            get
            {
                return this.UseArchiveBarField;
            }
            set
            {
                this.UseArchiveBarField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="campaign_defaults")]
        public CampaignDefaults CampaignDefaults
        {
            get
            {
                return this.CampaignDefaultsField;
            }
            set
            {
                this.CampaignDefaultsField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="notify_on_subscribe")]
        public string NotifyOnSubscribe
        {
            get
            {
                return this.NotifyOnSubscribeField;
            }
            set
            {
                this.NotifyOnSubscribeField = value;
            }
        }
        
        [DataMemberAttribute(EmitDefaultValue=false, Name="notify_on_unsubscribe")]
        public string NotifyOnUnsubscribe
        {
            get
            {
                return this.NotifyOnUnsubscribeField;
            }
            set
            {
                this.NotifyOnUnsubscribeField = value;
            }
        }
        
        /// <summary>
        /// The key date_created maps to CreatedOn and is held as unparsed text.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="date_created")]
        public string CreatedOn
        {
            get
            {
                return this.CreatedOnField;
            }
            set
            {
                this.CreatedOnField = value;
            }
        }
        
        /// <summary>
        /// A ListRating of 0 is omitted on write, and reading a body that lacks list_rating also
        /// leaves 0, so the two cases look the same here.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="list_rating")]
        public int ListRating
        {
            get
            {
                return this.ListRatingField;
            }
            set
            {
                this.ListRatingField = value;
            }
        }
        
        /// <summary>
        /// Same rule as UseArchiveBar: false is never written for email_type_option.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="email_type_option")]
        public bool EmailTypeOption
        {
            get
            {
                return this.EmailTypeOptionField;
            }
            set
            {
                this.EmailTypeOptionField = value;
            }
        }
        
        [DataMemberAttribute(EmitDefaultValue=false, Name="subscribe_url_short")]
        public string SubscribeURLShort
        {
            get
            {
                return this.SubscribeURLShortField;
            }
            set
            {
                this.SubscribeURLShortField = value;
            }
        }
        
        [DataMemberAttribute(EmitDefaultValue=false, Name="subscribe_url_long")]
        public string SubscribeURLLong
        {
            get
            {
                return this.SubscribeURLLongField;
            }
            set
            {
                this.SubscribeURLLongField = value;
            }
        }
        
        [DataMemberAttribute(EmitDefaultValue=false, Name="beamer_address")]
        public string BeamerAddress
        {
            get
            {
                return this.BeamerAddressField;
            }
            set
            {
                this.BeamerAddressField = value;
            }
        }
        
        [DataMemberAttribute(EmitDefaultValue=false, Name="visibility")]
        public string Visibility
        {
            get
            {
                return this.VisibilityField;
            }
            set
            {
                this.VisibilityField = value;
            }
        }
        
        /// <summary>
        /// Items are typed as object, so their shape is left to the serializer; an empty Modules
        /// list is not null and is written as an empty array.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="modules")]
        public System.Collections.Generic.List<object> Modules
        {
            get
            {
                return this.ModulesField;
            }
            set
            {
                this.ModulesField = value;
            }
        }
        
        /// <summary>
        /// Holds a ListStats object that is null until assigned or read, and omitted while null.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="stats")]
        public ListStats Stats
        {
            get
            {
                return this.StatsField;
            }
            set
            {
                this.StatsField = value;
            }
        }
    }
}

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Wrapper for the interest categories of one list; like ListOfLists it writes every key,
    /// including list_id as null when unset and total_items as 0.
    /// </summary>
    [DataContractAttribute]
    public class ListOfInterestCategories
    {
        private string ListIdField;
        private List<InterestCategory> InterestCategoriesField;
        private int TotalItemsField;

        public ListOfInterestCategories()
        {
            // Starts the collection empty so categories can be added without a null check.
            this.InterestCategories = new List<InterestCategory>();
        }

        [DataMemberAttribute(Name="list_id")]
        public string ListId
        {
            get
            {
                return this.ListIdField;
            }
            set
            {
                this.ListIdField = value;
            }
        }

        /// <summary>
        /// The serialized key is categories, not the property name.
        /// </summary>
        [DataMemberAttribute(Name="categories")]
        public List<InterestCategory> InterestCategories
        {
            get
            {
                return this.InterestCategoriesField;
            }
            set
            {
                this.InterestCategoriesField = value;
            }
        }

        /// <summary>
        /// Set independently of InterestCategories.Count.
        /// </summary>
        [DataMemberAttribute(Name="total_items")]
        public int TotalItems
        {
            get
            {
                return this.TotalItemsField;
            }
            set
            {
                this.TotalItemsField = value;
            }
        }
    }
}

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// One interest category; all members except Type drop defaults on write.
    /// </summary>
    [DataContractAttribute]
    public class InterestCategory
    {
        private string IdField;
        private string NameField;
        private string ListIdField;
        private int DisplayOrderField;
        private InterestCategoryType TypeField;

        public InterestCategory()
        {
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="id")]
        public string Id
        {
            get
            {
                return this.IdField;
            }
            set
            {
                this.IdField = value;
            }
        }

        /// <summary>
        /// Name is read from and written to the key title, so a search of the JSON for a name key
        /// finds nothing.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="title")]
        public string Name
        {
            get
            {
                return this.NameField;
            }
            set
            {
                this.NameField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="list_id")]
        public string ListId
        {
            get
            {
                return this.ListIdField;
            }
            set
            {
                this.ListIdField = value;
            }
        }

        /// <summary>
        /// A DisplayOrder of 0 is omitted: a category with order 0 writes no display_order key,
        /// while order 1 writes display_order 1.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="display_order")]
        public int DisplayOrder
        {
            get
            {
                return this.DisplayOrderField;
            }
            set
            {
                this.DisplayOrderField = value;
            }
        }

        /// <summary>
        /// Type has no EmitDefaultValue false, so it is written even when unset, as the enum's
        /// default value; under Json.NET the StringEnumConverter writes the member name as a string
        /// instead of its number and reads names back into the enum.
        /// </summary>
        [DataMemberAttribute(Name="type")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public InterestCategoryType Type
        {
            get
            {
                return this.TypeField;
            }
            set
            {
                this.TypeField = value;
            }
        }
    }
}
