using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    /// <summary>
    /// Deserialization bypasses the constructor, so Lists is null if "lists" is absent from the
    /// input.
    /// </summary>
    [DataContract]
    public class ListOfLists
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ListOfLists()
        {
            Lists = new List<List>();
        }

        /// <summary>
        /// List of Lists
        /// </summary>
        [DataMember(Name = "lists")]
        public List<List> Lists { get; set; }

        /// <summary>
        /// Total Lists
        /// </summary>
        [DataMember(Name = "total_items")]
        public int TotalItems { get; set; }
    }
}
