/*
 * Wraps a list of campaigns with a total item count; both members are always written, even when
 * empty or 0.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    [DataContract]
    public class ListOfCampaigns
    {
        /// <summary>
        /// Only code-built instances get an empty list; data contract deserialization skips
        /// constructors, so a payload without "campaigns" leaves the list null.
        /// </summary>
        public ListOfCampaigns()
        {
            Campaigns = new List<Campaign>();
        }
        [DataMember(Name = "campaigns")]
        public List<Campaign> Campaigns { get; set; }
        
        [DataMember(Name = "total_items")]
        public int TotalItems { get; set; }
    }
}
