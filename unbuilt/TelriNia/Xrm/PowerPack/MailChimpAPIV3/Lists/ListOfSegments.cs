/*
 * A page of Segment objects for one list with a total count. Segments starts as an empty list, and
 * ListId and TotalItems are left out when null or 0.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class ListOfSegments
    {
        #region constructor

        public ListOfSegments()
        {
            Segments = new List<Segment>();
        }

        #endregion constructor

        #region Methods

        #endregion Methods

        #region Fields

        #endregion Fields

        #region Properties

        /// <summary>
        /// An empty list is not a default value, so it is written as an empty array.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "segments")]
        public List<Segment> Segments { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "total_items")]
        public int TotalItems { get; set; }

        #endregion Properties
    }
}
