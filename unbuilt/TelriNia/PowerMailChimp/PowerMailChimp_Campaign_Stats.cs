using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TelriNia.PowerMailChimp.Types;
using TelriNia.PowerMailChimp.Types.Campaign.Stats;
namespace TelriNia.PowerMailChimp
{
    public partial class PowerMailChimp
    {
        /// <summary>
        ///       Retrieves the overall statistics for a given campaign, including A/B split and timezone statistics when present.
        /// </summary>
        /// <param name="CampaignID">The id for the campaign of interest</param>
        public PCStats CampaignStats(string CampaignID)
        {
            var PC = new Dictionary<string, string>();
            // Trim runs before sending, so a null CampaignID throws NullReferenceException before
            // any request is made.
            PC.Add("cid", CampaignID.Trim());

            string xmlResult = SendRequest("campaignStats", PC);

            // The service answers "[]" when it has nothing to report, and that exact text (no
            // whitespace) makes this method return null instead of parsing.
            if (!xmlResult.Equals("[]"))
            {
                JObject jError = JObject.Parse(xmlResult);
                // Failures come back as a JSON object with an "error" member. Its text becomes the
                // exception message, so a caller can't tell them apart by exception type.
                if (jError.SelectToken("error") != null)
                {
                    throw new System.Exception(jError.SelectToken("error").ToString());
                }

                Absplit Absplit = null;
                MCDict<int, TimezoneStats> Timeblock = null;
                // An empty "absplit" array means the campaign had no A/B split, and Absplit then
                // stays null; a split campaign's "absplit" is an object with the counts.
                JToken jArrayAbsplit = jError.SelectToken("absplit");
                if (jArrayAbsplit.HasValues)
                {
                    Absplit = new Absplit(
                        Convert.ToInt32(jArrayAbsplit.SelectToken("bounces_a")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("bounces_b")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("forwards_a")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("forwards_b")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("abuse_reports_a")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("abuse_reports_b")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("unsubs_a")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("unsubs_b")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("recipients_click_a")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("recipients_click_b")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("forwards_opens_a")),
                        Convert.ToInt32(jArrayAbsplit.SelectToken("forwards_opens_b")));
                }

                // An empty "timeblock" array leaves Timeblock null, not an empty dictionary, so
                // callers must check for null.
                JArray jArrayTimeblock = JArray.Parse(jError.SelectToken("timeblock").ToString());
                if (jArrayTimeblock.Count > 0)
                {
                    Timeblock = new MCDict<int, TimezoneStats>();
                    // Entries are keyed by their position in the reply, so the first timezone
                    // block is 0, the next 1, and so on, in the service's order.
                    int i = 0;
                    foreach (JToken timeblockStat in jArrayTimeblock)
                    {
                        // A blank timestamp becomes default(DateTime), that is DateTime.MinValue,
                        // instead of failing in Convert.ToDateTime. Any non-blank text that
                        // doesn't parse as a date still throws.
                        MCDateTime timestampOpens = new MCDateTime { Value = !string.IsNullOrWhiteSpace(timeblockStat.SelectToken("timestamp_opens").ToString()) ? Convert.ToDateTime(timeblockStat.SelectToken("timestamp_opens").ToString()) : default(DateTime) };
                        MCDateTime lastOpen = new MCDateTime { Value = !string.IsNullOrWhiteSpace(timeblockStat.SelectToken("last_open").ToString()) ? Convert.ToDateTime(timeblockStat.SelectToken("last_open").ToString()) : default(DateTime) };

                        TimezoneStats jTimeblockStat = new TimezoneStats(
                            Convert.ToInt32(timeblockStat.SelectToken("opens")),
                            timestampOpens,
                            Convert.ToInt32(timeblockStat.SelectToken("unique_opens")),
                            Convert.ToInt32(timeblockStat.SelectToken("clicks")),
                            lastOpen,
                            Convert.ToInt32(timeblockStat.SelectToken("unique_clicks")),
                            Convert.ToInt32(timeblockStat.SelectToken("bounces")),
                            Convert.ToInt32(timeblockStat.SelectToken("total")),
                            Convert.ToInt32(timeblockStat.SelectToken("abuse_reports")));

                        Timeblock.Add(i++, jTimeblockStat);
                    }
                }

                // Same blank-to-default rule as the per-timezone timestamps, here for the
                // campaign-wide values.
                MCDateTime timestampOpensM = new MCDateTime { Value = !string.IsNullOrWhiteSpace(jError.SelectToken("timestamp_opens").ToString()) ? Convert.ToDateTime(jError.SelectToken("timestamp_opens").ToString()) : default(DateTime) };
                MCDateTime lastOpenM = new MCDateTime { Value = !string.IsNullOrWhiteSpace(jError.SelectToken("last_open").ToString()) ? Convert.ToDateTime(jError.SelectToken("last_open").ToString()) : default(DateTime) };

                // Every count is read through ToString and Convert.ToInt32, so a missing member
                // throws NullReferenceException and a non-numeric one throws FormatException.
                return new PCStats(
                    Convert.ToInt32(jError.SelectToken("syntax_errors").ToString()),
                    Convert.ToInt32(jError.SelectToken("hard_bounces").ToString()),
                    Convert.ToInt32(jError.SelectToken("soft_bounces").ToString()),
                    Convert.ToInt32(jError.SelectToken("unsubscribes").ToString()),
                    Convert.ToInt32(jError.SelectToken("abuse_reports").ToString()),
                    Convert.ToInt32(jError.SelectToken("forwards_count").ToString()),
                    Convert.ToInt32(jError.SelectToken("forwards_opens").ToString()),
                    Convert.ToInt32(jError.SelectToken("opens").ToString()),
                    timestampOpensM,
                    Convert.ToInt32(jError.SelectToken("unique_opens").ToString()),
                    Convert.ToInt32(jError.SelectToken("clicks").ToString()),
                    Convert.ToInt32(jError.SelectToken("unique_clicks").ToString()),
                    Convert.ToInt32(jError.SelectToken("users_who_clicked").ToString()),
                    lastOpenM,
                    Convert.ToInt32(jError.SelectToken("emails_sent").ToString()),
                    Absplit,
                    Timeblock);

            }
            else
            {
                return null;
            }
        }






        /// <summary>
        ///       Retrieves the list of email addresses that unsubscribed from a given campaign.
        /// </summary>
        /// <param name="CampaignID">The id of the campaign to pull unsubscribes from</param>
        /// <param name="Start">optional - control paging of campaigns, number of the page to return, defaults to 0</param>
        /// <param name="Limit">optional - control paging of campaigns, number of members to return with each call</param>
        public Unsubscribes CampaignUnsubscribes(string CampaignID, Nullable<int> Start, Nullable<int> Limit)
        {
            var PC = new Dictionary<string, string>();
            PC.Add("cid", CampaignID.Trim());
            // A null, zero or negative Start is sent as page "0". For example, -3 becomes 0 and 2
            // stays 2.
            PC.Add("start", (Start == null || Start <= 0 ? "0" : Start.Value.ToString()));
            // A Limit outside 1 to 14999 falls back to 1000. For example, 15000 becomes 1000, 0
            // becomes 1000 and 200 stays 200.
            PC.Add("limit", (Limit == null || Limit <= 0 || Limit >= 15000 ? "1000" : Limit.Value.ToString()));

            string xmlResult = SendRequest("campaignUnsubscribes", PC);

            if (!xmlResult.Equals("[]"))
            {
                // Same reply handling as CampaignStats: "[]" gives null and an "error" member is
                // thrown.
                JObject jError = JObject.Parse(xmlResult);
                if (jError.SelectToken("error") != null)
                {
                    throw new System.Exception(jError.SelectToken("error").ToString());
                }
                JArray jArrayData = JArray.Parse(jError.SelectToken("data").ToString());
                MCList<UnsubscribesDataItem> listDataItems = new MCList<UnsubscribesDataItem>();
                MCNull<UnsubscribeReason> myReason;
                myReason = default(MCNull<UnsubscribeReason>);
                foreach (JToken data in jArrayData)
                {
                    myReason = default(MCNull<UnsubscribeReason>);
                    // The reason is matched to UnsubscribeReason ignoring case. A text that names
                    // no member makes Enum.Parse throw ArgumentException.
                    if (!string.IsNullOrWhiteSpace(data.SelectToken("reason").ToString()))
                        myReason.Value = (UnsubscribeReason)Enum.Parse(typeof(UnsubscribeReason), data.SelectToken("reason").ToString(), true);
                    listDataItems.Add(new UnsubscribesDataItem(data.SelectToken("email").ToString(), myReason, data.SelectToken("timestamp").ToString()));
                }
                // "total" is the service's overall count and can be larger than the number of
                // items on this page.
                return new Unsubscribes((int)jError.SelectToken("total"), listDataItems);
            }
            else
            {
                return null;
            }
        }




        /// <summary>
        ///       Retrieves the list of email addresses that unsubscribed from a given campaign, using the default paging.
        /// </summary>
        /// <param name="CampaignID">The id of the campaign to pull unsubscribes from</param>
        public Unsubscribes CampaignUnsubscribes(string CampaignID)
        {
            // Uses page 0 and the default limit of 1000.
            return CampaignUnsubscribes(CampaignID, null, null);
        }






        /// <summary>
        ///       Retrieves the bounce messages for a given campaign
        /// </summary>
        /// <param name="CampaignID">The id of the campaign to pull bounces from</param>
        /// <param name="Start">optional - control paging of campaigns, number of the page to return, defaults to 0</param>
        /// <param name="Limit">optional - control paging of campaigns, number of members to return with each call, maximum 50</param>
        /// <param name="Since">optional - date object, returns only bounce messages that have occurred since the time specified</param>
        public BounceMessages CampaignBounceMessages(string CampaignID, Nullable<int> Start, Nullable<int> Limit, Nullable<DateTime> Since)
        {
            var PC = new Dictionary<string, string>();
            PC.Add("cid", CampaignID.Trim());
            PC.Add("start", (Start == null || Start <= 0 ? "0" : Start.Value.ToString()));
            // A Limit outside 1 to 50 falls back to 50. For example, 51 becomes 50 and 20 stays
            // 20.
            PC.Add("limit", (Limit == null || Limit <= 0 || Limit >= 51 ? "50" : Limit.Value.ToString()));
            // "since" is left out of the request entirely when Since is null, rather than being
            // sent empty.
            if (Since != null)
                PC.Add("since", string.Format("{0:yyyy-MM-dd HH:mm:ss}", Since.Value));

            string xmlResult = SendRequest("campaignBounceMessages", PC);

            if (!xmlResult.Equals("[]"))
            {
                JObject jError = JObject.Parse(xmlResult);
                if (jError.SelectToken("error") != null)
                {
                    throw new System.Exception(jError.SelectToken("error").ToString());
                }
                JArray jArrayData = JArray.Parse(jError.SelectToken("data").ToString());
                MCList<BounceMessage> listDataItems = new MCList<BounceMessage>();
                foreach (JToken data in jArrayData)
                {
                    // A blank bounce timestamp becomes default(DateTime) rather than throwing.
                    MCDateTime timestamp = new MCDateTime { Value = !string.IsNullOrWhiteSpace(data.SelectToken("timestamp").ToString()) ? Convert.ToDateTime(data.SelectToken("timestamp").ToString()) : default(DateTime) };
                    listDataItems.Add(new BounceMessage(timestamp, data.SelectToken("email").ToString(), data.SelectToken("message").ToString()));
                }
                // As with unsubscribes, "total" counts all matching bounces, not only this page.
                return new BounceMessages((int)jError.SelectToken("total"), listDataItems);

            }
            else
            {
                return null;
            }
        }

        /// <summary>
        ///       Retrieves the bounce messages for a given campaign, using the default paging.
        /// </summary>
        /// <param name="CampaignID">The id of the campaign to pull bounces from</param>
        public BounceMessages CampaignBounceMessages(string CampaignID)
        {
            // Page 0, limit 50, and no date filter.
            return CampaignBounceMessages(CampaignID, null, null, null);
        }

        /// <summary>
        ///       Retrieves the bounce messages for a given campaign, one page at a time.
        /// </summary>
        /// <param name="CampaignID">The id of the campaign to pull bounces from</param>
        /// <param name="Start">optional - control paging of campaigns, number of the page to return, defaults to 0</param>
        /// <param name="Limit">optional - control paging of campaigns, number of members to return with each call, maximum 50</param>
        public BounceMessages CampaignBounceMessages(string CampaignID, Nullable<int> Start, Nullable<int> Limit)
        {
            // No date filter; Start and Limit are clamped the same way as in the full overload.
            return CampaignBounceMessages(CampaignID, Start, Limit, null);
        }

        /// <summary>
        ///       Retrieves the bounce messages for a given campaign that occurred since the time specified.
        /// </summary>
        /// <param name="CampaignID">The id of the campaign to pull bounces from</param>
        /// <param name="Since">optional - date object, returns only bounce messages that have occurred since the time specified</param>
        public BounceMessages CampaignBounceMessages(string CampaignID, Nullable<DateTime> Since)
        {
            // Page 0 and limit 50, filtered only by Since.
            return CampaignBounceMessages(CampaignID, null, null, Since);
        }






        /// <summary>
        ///       Retrieves the stats for URLs used in a campaign
        /// </summary>
        /// <param name="CampaignID">The id of the campaign to pull click stats from</param>
        public MCDict<string, ClickStats> CampaignClickStats(string CampaignID)
        {
            var PC = new Dictionary<string, string>();
            PC.Add("cid", CampaignID.Trim());

            string xmlResult = SendRequest("campaignClickStats", PC);

            if (!xmlResult.Equals("[]"))
            {
                JObject jDataItems = JObject.Parse(xmlResult);
                if (jDataItems.SelectToken("error") != null)
                {
                    throw new System.Exception(jDataItems.SelectToken("error").ToString());
                }
                MCDict<string, ClickStats> newClickDict = new MCDict<string, ClickStats>();
                // Every top-level property of the reply is treated as one link entry keyed by its
                // property name. A property without "clicks" or "unique_clicks" makes the
                // conversion throw.
                foreach (var cs in jDataItems)
                {
                    newClickDict.Add(cs.Key, new ClickStats(Convert.ToInt32(cs.Value.SelectToken("clicks").ToString()), Convert.ToInt32(cs.Value.SelectToken("unique_clicks").ToString())));
                }
                return newClickDict;
            }
            else
            {
                // Unlike the other methods, an empty reply here gives an empty dictionary rather
                // than null.
                return new MCDict<string, ClickStats>();
            }
        }

    }
}
