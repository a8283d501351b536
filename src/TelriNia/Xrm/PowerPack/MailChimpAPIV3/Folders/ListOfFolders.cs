/*
 * Wraps a collection of Folder objects with a total count and a links list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Folders
{
    [DataContract]
    public class ListOfFolders
    {
        public ListOfFolders()
        {
            Folders = new List<Folder>();
        }

        /// <summary>
        /// These members have no EmitDefaultValue setting, so a TotalItems of 0 is still written.
        /// </summary>
        [DataMember(Name = "folders")]
        public List<Folder> Folders { get; set; }

        [DataMember(Name = "total_items")]
        public int TotalItems { get; set; }

        /// <summary>
        /// The constructor does not set this list, so it stays null unless assigned.
        /// </summary>
        [DataMember(Name = "_links")]
        public List<FolderLink2> Links { get; set; }
    }
}
