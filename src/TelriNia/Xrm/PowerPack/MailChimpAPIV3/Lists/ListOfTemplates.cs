/*
 * Wraps a collection of templates and their total item count as a data contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class ListOfTemplates
    {
        [DataMember(EmitDefaultValue = false, Name = "templates")]
        public List<Template> Templates { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "total_items")]
        public int TotalItems { get; set; }
            
        /// <summary>
        /// An empty list is not a default value, so a new instance writes templates as an empty
        /// array, while a null list is omitted.
        /// </summary>
        public ListOfTemplates()
        {
            Templates = new List<Template>();
        }
    }
}
