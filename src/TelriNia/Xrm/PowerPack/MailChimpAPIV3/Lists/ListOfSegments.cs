/*
 * Wraps the segments of one list with its id and total count; a zero total or a null id is left
 * out when written.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class ListOfSegments
    {
        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "segments")]
        public List<Segment> Segments { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "total_items")]
        public int TotalItems { get; set; }

        #endregion
        
        public ListOfSegments()
        {
            // Empty rather than null, so segments is written as [] when none are added.
            Segments = new List<Segment>();
        }
    }
}
