/*
 * Holds one link entry as a data contract: five string members map to lowercase serialized names,
 * and EmitDefaultValue = false drops any member left null when serializing.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Folders
{
    [DataContract]
    public class FolderLink
    {
        [DataMember(EmitDefaultValue = false, Name = "rel")]
        public string rel { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "href")]
        public string href { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "method")]
        public string Method { get; set; }
        [DataMember(EmitDefaultValue = false, Name = "targetSchema")]
        public string TargetSchema { get; set; }
        /// <summary>
        /// The wire name here is lowercase "schema", while FolderLink2 uses "Schema".
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "schema")]
        public string Schema { get; set; }
    }
}
