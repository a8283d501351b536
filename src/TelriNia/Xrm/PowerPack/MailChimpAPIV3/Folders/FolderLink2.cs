/*
 * Holds the same five link members as FolderLink, with its own serialized name for the schema
 * member; null members are left out when serializing.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Folders
{
    [DataContract]
    public class FolderLink2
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
        /// The capitalized wire name "Schema" has to match exactly, because data contract member
        /// names are case-sensitive, so a lowercase "schema" key leaves this property null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "Schema")]
        public string schema { get; set; }
    }
}
