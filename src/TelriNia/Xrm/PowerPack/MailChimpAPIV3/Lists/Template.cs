/*
 * Defines data contracts for a template record and its content, mapped to snake_case JSON names.
 * Template members use EmitDefaultValue = false, so an Id of 0, false flags and null strings are
 * left out when written.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Template
    {
        [DataMember(EmitDefaultValue = false, Name = "id")]
        public int Id { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "type")]
        public TemplateType Type { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// DragAndDrop, Responsive and Active are written only when true.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "drag_and_drop")]
        public bool DragAndDrop { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "responsive")]
        public bool Responsive { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "category")]
        public string Category { get; set; }

        /// <summary>
        /// Created and edited dates are kept as strings, with no parsing.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "date_created")]
        public string CreatedOn { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "created_by")]
        public string CreatedBy { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "active")]
        public bool Active { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "folder_id")]
        public string FolderId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "thumbnail")]
        public string Thumbnail { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "share_url")]
        public string ShareURL { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "date_edited")]
        public string ModifiedOn { get; set; }
    }

    [DataContract]
    public class TemplateContent
    {
        /// <summary>
        /// Sections lacks EmitDefaultValue = false, so a null value is still written as null. It is
        /// typed as object, so its contents are not given a fixed structure here.
        /// </summary>
        [DataMember(Name = "sections")]
        public object Sections { get; set; }
    }
}
