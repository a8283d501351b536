/*
 * Maps a MailChimp list resource to and from JSON through data-contract attributes, each
 * DataMember Name giving the wire key for its property. Contact and CampaignDefaults are nested
 * objects under the contact and campaign_defaults keys. Every member sets EmitDefaultValue to
 * false, so a null, false or zero value is left out when serializing.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class List
    {
        public List()
        {
            // Starts Modules as an empty list so a new instance can be added to without a null
            // check; an empty list is not a default value, so it is still written as an empty
            // array.
            Modules = new List<object>();
        }

        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "name")] public string Name { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "contact")]
        public Contact Contact { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "permission_reminder")]
        public string PermissionReminder { get; set; }

        /// <summary>
        /// Because default values are skipped, false is never written here and only true appears in
        /// output; EmailTypeOption behaves the same way.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "use_archive_bar")]
        public bool UseArchiveBar { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "campaign_defaults")]
        public CampaignDefaults CampaignDefaults { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "notify_on_subscribe")]
        public string NotifyOnSubscribe { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "notify_on_unsubscribe")]
        public string NotifyOnUnsubscribe { get; set; }

        /// <summary>
        /// Kept as the raw JSON string rather than parsed into a date.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "date_created")] public string CreatedOn { get; set; }

        /// <summary>
        /// A rating of 0 is omitted from output, the same as an unset value.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "list_rating")] public int ListRating { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "email_type_option")]
        public bool EmailTypeOption { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "subscribe_url_short")]
        public string SubscribeURLShort { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "subscribe_url_long")]
        public string SubscribeURLLong { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "beamer_address")]
        public string BeamerAddress { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "visibility")] public string Visibility { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "modules")] public List<object> Modules { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "stats")] public ListStats Stats { get; set; }
    }
}
