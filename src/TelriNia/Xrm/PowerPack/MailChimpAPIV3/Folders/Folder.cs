/*
 * Data contract for a folder record with id, name and count; each member maps to a JSON key and is
 * left out when it holds its default, so a count of 0 is omitted.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Folders
{
    [DataContract]
    public class Folder
    {
        public Folder()
        {
        }

        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "name")]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "count")]
        public int TemplateCount { get; set; }

        #region Private Methods

        #endregion Private Methods
    }
}
