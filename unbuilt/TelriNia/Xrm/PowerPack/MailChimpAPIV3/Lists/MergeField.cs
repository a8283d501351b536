using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    /// <summary>
    /// A merge field definition. It mixes service keys (merge_id, tag, type) with CRM-side keys
    /// (merge_crm_id, schemaName, entitytype), so one object maps a service field to a CRM
    /// attribute.
    /// </summary>
    [DataContract]
    public class MergeField
    {
        #region Constructors
        /// <summary>
        /// MergeId zero, Required false, Public false and DisplayOrder zero are all default values.
        /// With EmitDefaultValue = false they are never written, so the receiver falls back to its
        /// own defaults for them.
        /// </summary>
        public MergeField()
        {
        
        }
        #endregion

        #region Properties
        // The id of the mailchimp merge field.
        [DataMember(EmitDefaultValue = false, Name = "merge_id")]
        public int MergeId { get; set; }

        // The id of the crm merge field.
        [DataMember(EmitDefaultValue = false, Name = "merge_crm_id")]
        public Guid MergeCRMId { get; set; }

        // The merge tag that's used for forms and as the key for the key/value list.
        [DataMember(EmitDefaultValue = false, Name = "tag")]
        public string Tag { get; set; }

        // The name of the merge field.
        [DataMember(EmitDefaultValue = false, Name = "name")]
        public string Name { get; set; }

        // The schema name of the merge field.
        [DataMember(EmitDefaultValue = false, Name = "schemaName")]
        public string SchemaName { get; set; }

        //The type of merge field this is. Possible Values: text, number, address, phone, date, url, image, url, dropdown, birthday, zip

        [DataMember(EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        // The entityType of the crm merge field.
        [DataMember(EmitDefaultValue = false, Name = "entitytype")]
        public string EntityType { get; set; }

        // Whether or not the merge field is required.
        [DataMember(EmitDefaultValue = false, Name = "required")]
        public bool Required { get; set; }

        // A string of JSON that structures this merge field object in the form of a valid merge variable for the List Subscribe method.
        [DataMember(EmitDefaultValue = false, Name = "default_value")]
        public string DefaultValue { get; set; }

        // Whether or not the merge field is displayed on the signup form.
        [DataMember(EmitDefaultValue = false, Name = "public")]
        public bool Public { get; set; }

        // The order that the merge field displays on the list signup form.
        [DataMember(EmitDefaultValue = false, Name = "display_order")]
        public int DisplayOrder { get; set; }

        // Extra text to help the subscriber fill out the form.
        [DataMember(EmitDefaultValue = false, Name = "help_text")]
        public string HelpText { get; set; }

        // The list ID.
        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        #endregion
    }
}
