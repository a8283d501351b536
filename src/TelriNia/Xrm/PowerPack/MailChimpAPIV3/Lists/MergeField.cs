/*
 * Describes one merge field of a list, pairing its JSON tag and type with a Guid id, schema name
 * and entity type. Every member skips its default on write, so zero, false, null and the empty
 * Guid never appear in the output.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class MergeField
    {
        #region Properties

        /// <summary>
        /// A merge_id of 0 is omitted; for example, a MergeField with only Tag and Name set writes
        /// just those two keys.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "merge_id")]
        public int MergeId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "merge_crm_id")]
        public Guid MergeCRMId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "tag")]
        public string Tag { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "name")]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "schemaName")]
        public string SchemaName { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "entitytype")]
        public string EntityType { get; set; }

        /// <summary>
        /// A field with Required = false is written with no required key, the same as if it were
        /// never set.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "required")]
        public bool Required { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "default_value")]
        public string DefaultValue { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "public")]
        public bool Public { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "display_order")]
        public int DisplayOrder { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "help_text")]
        public string HelpText { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        #endregion

        public MergeField()
        {
        }
    }
}
