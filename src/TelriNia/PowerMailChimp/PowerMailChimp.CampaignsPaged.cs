/*
 * Fetches one page of campaigns from the remote "campaigns" endpoint and turns the JSON reply into
 * typed campaign rows. Campaigns builds a string dictionary of filter and paging parameters and
 * passes it to SendRequest. It throws if the reply carries an "error" token. Otherwise each entry
 * of the "data" array becomes a CampaignsDataItem with its send time and any segment conditions,
 * and the rows are returned together with the reply's "total" count.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace TelriNia.PowerMailChimp
{
    public partial class PowerMailChimp
    {
        #region Campaign

        /// <summary>
        /// Filters must not be null, since its members are read without a check; Start and Limit
        /// may be null and fall back to defaults.
        /// </summary>
        public Types.Campaign.Campaigns Campaigns(Types.Campaign.Filter Filters, int? Start, int? Limit)
        {
            Dictionary<string, string> requestContent = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(Filters.CampaignID))
                requestContent.Add("filters.campaign_id", Filters.CampaignID);
            if (Filters.SendtimeEnd != null)
                requestContent.Add("filters.before_send_time", Filters.SendtimeEnd.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            if (Filters.SendtimeStart != null)
                requestContent.Add("filters.since_send_time", Filters.SendtimeStart.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            // A null or non-positive Start sends "0"; for example, -5 sends "0" and 40 sends "40".
            requestContent.Add("start", Start.HasValue ? (Start.Value > 0 ? Start.Value.ToString() : "0") : "0");

            // A null Limit or one outside 1 to 1000 sends "1000"; for example, 0 or 1500 sends
            // "1000" and 250 sends "250".
            requestContent.Add("limit", Limit.HasValue ? ((Limit.Value <= 0 || Limit.Value >= 1001) ? "1000" : Limit.Value.ToString()) : "1000");
            if (!string.IsNullOrWhiteSpace(Filters.Status))
                requestContent.Add("filters.status", Filters.Status);

            string response = SendRequest("campaigns", requestContent);
            var json = JObject.Parse(response);
            // Any error in the reply aborts the whole call, so no partial list is returned.
            if (json.SelectToken("error") != null)
                throw new Exception(json.SelectToken("error").ToString());


            var dataList = JArray.Parse(json.SelectToken("data").ToString());
            var listReturn = new Types.MCList<Types.Campaign.CampaignsDataItem>();
            foreach (var item in dataList)
            {
                #region Camaign Setting
                Types.MCDateTime startTime = new Types.MCDateTime();
                // An empty send_time leaves the MCDateTime without an assigned Value; otherwise
                // the text is parsed with Convert.ToDateTime under the current culture.
                if (!string.IsNullOrWhiteSpace(item.SelectToken("send_time").ToString()))
                    startTime.Value = Convert.ToDateTime(item.SelectToken("send_time").ToString());


                Types.Campaign.SegmentOptions segmentOpts = null;
                try
                {
                    // A JSON null renders as the text "null", so this check skips campaigns with
                    // no segment options.
                    if (item.SelectToken("segment_opts") != null && !item.SelectToken("segment_opts").ToString().Equals("null"))
                    {
                        var segmentSetting = new List<Types.Campaign.SegmentCondition>();
                        JObject segmentRequirement = JObject.Parse(item.SelectToken("segment_opts").ToString());
                        // A match of "0" maps to And, and any other value maps to Or.
                        Types.Campaign.Match match = segmentRequirement.SelectToken("match").ToString() == "0" ? Types.Campaign.Match.And : Types.Campaign.Match.Or;
                        if (segmentRequirement.SelectToken("conditions") != null)
                        {
                            var conditions = JArray.Parse(segmentRequirement.SelectToken("conditions").ToString());
                            foreach (JObject condition in conditions)
                            {
                                Types.MCList<string> segmentValueList = new Types.MCList<string>();

                                try
                                {
                                    // If the value is not an array, or one of its elements is not
                                    // a JValue, only this condition is dropped.
                                    var valueListArray = JArray.Parse(condition.SelectToken("value").ToString());
                                    foreach (JValue valueSetting in valueListArray)
                                    {
                                        segmentValueList.Add(valueSetting.ToString());
                                    }

                                }
                                catch
                                {
                                    continue;
                                }
                                // The third argument is the number of values as text; for example,
                                // two values give "2".
                                Types.Campaign.SegmentCondition segmentCondition = new Types.Campaign.SegmentCondition(condition.SelectToken("field").ToString(), condition.SelectToken("op").ToString(), segmentValueList.Count.ToString());
                                segmentCondition.ValueList = segmentValueList;
                                segmentSetting.Add(segmentCondition);
                            }
                            // segmentOpts is set only when "conditions" is present. Any failure
                            // above is swallowed by the empty catch, leaving it null, and the row
                            // is still added.
                            segmentOpts = new Types.Campaign.SegmentOptions(match, segmentSetting);
                        }
                    }
                }
                catch
                {
                }
                #endregion
                // Status is parsed without regard to case, and an unrecognised status throws out
                // of the method.
                Types.Campaign.CampaignsDataItem itemRow = new Types.Campaign.CampaignsDataItem(item.SelectToken("id").ToString(), (Types.Campaign.Status)Enum.Parse(typeof(Types.Campaign.Status), item.SelectToken("status").ToString(), true), item.SelectToken("subject").ToString(), startTime);
                itemRow.SegmentOpts = segmentOpts;

                listReturn.Add(itemRow);
            }

            // The total comes from the reply and can exceed the number of rows in this page.
            return new Types.Campaign.Campaigns(Convert.ToInt32(json.SelectToken("total").ToString()), listReturn);
        }

        #endregion
    }
}
