/*
 * Holds a Total count and a Data list of campaign id and title pairs; Data starts as an empty
 * list, not null.
 */
using System.Collections.Generic;

namespace TelriNia.PowerMailChimp
{
    public sealed class CampaignList
    {
        public int Total { get; set; }
        public List<CampaignData> Data = new List<CampaignData>();
    }

    public sealed class CampaignData
    {
        public string Id { get; set; }
        public string Title { get; set; }
    }

}
