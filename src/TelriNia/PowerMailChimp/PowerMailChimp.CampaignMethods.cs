/*
 * Wraps a remote mail API's campaign calls and its abuse-report query. Each public method packs
 * its arguments into a flat string dictionary of form fields, passes it with a method name to
 * SendRequest, and reads the text reply. Nested values are flattened into bracketed keys such as
 * value[conditions][0][field]. A reply is either a bare boolean or a JSON object that may carry
 * "error". Errors come back in three ways: CampaignUpdate returns the raw reply, the schedule and
 * send calls return a CampaignResult with Success false, and the other calls throw. Shorter
 * overloads forward to the full ones with null or empty arguments.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TelriNia.PowerMailChimp.Types.Campaign;

namespace TelriNia.PowerMailChimp
{
    public partial class PowerMailChimp
    {
        #region Campaign Methods
        /// <summary>
        /// Returns the reply text unparsed, so the caller must check it for an "error" token. The
        /// branch chosen depends on the runtime type of Value, not on TypeValue, so a value passed
        /// as object still matches.
        /// </summary>
        public string CampaignUpdate<TypeValue>(string CampaignID, string Name, TypeValue Value)
        {
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            // Value must not be null, because GetType would throw here. Scalars and the string
            // dictionary must match exactly; the two interface dictionaries take any implementation.
            Type t = Value.GetType();

            cfg.Add("cid", CampaignID);
            cfg.Add("name", Name);

            // Scalars become a single "value" field from their ToString output. For example, an
            // int 5 is sent as "5", and a DateTime uses the current culture's default format.
            if (t == typeof(DateTime) || t == typeof(int) || t == typeof(float) || t == typeof(decimal))
            {
                cfg.Add("value", Value.ToString().Trim());
            }
            else if (typeof(System.Collections.Generic.IDictionary<string, bool>).IsAssignableFrom(t))
            {
                System.Collections.Generic.IDictionary<string, bool> v = (System.Collections.Generic.IDictionary<string, bool>)Value;
                foreach (KeyValuePair<string, bool> entry in v)
                {
                    // Each flag becomes its own field, such as value[archive] = "True", because
                    // bool.ToString gives "True" or "False".
                    cfg.Add("value[" + entry.Key + "]", entry.Value.ToString());
                }
            }
            else if (t == typeof(Dictionary<string, string>))
            {

                System.Collections.Generic.IDictionary<string, string> v = (System.Collections.Generic.IDictionary<string, string>)Value;
                foreach (KeyValuePair<string, string> entry in v)
                {
                    // Values are trimmed but keys are not, so a key with spaces is sent inside the
                    // brackets as given.
                    cfg.Add("value[" + entry.Key + "]", entry.Value.Trim());
                }

            }
            else if (typeof(System.Collections.Generic.IDictionary<Types.Campaign.Match, System.Collections.Generic.List<Types.Campaign.SegmentCondition>>).IsAssignableFrom(t))
            {

                System.Collections.Generic.IDictionary<Types.Campaign.Match, System.Collections.Generic.List<Types.Campaign.SegmentCondition>> v = (System.Collections.Generic.IDictionary<Types.Campaign.Match, System.Collections.Generic.List<Types.Campaign.SegmentCondition>>)Value;
                foreach (KeyValuePair<Types.Campaign.Match, System.Collections.Generic.List<Types.Campaign.SegmentCondition>> entry in v)
                {
                    if (entry.Value != null)
                    {
                        int i = 0;
                        foreach (Types.Campaign.SegmentCondition obj in entry.Value)
                        {
                            // Written through the indexer, so it is set again for every condition
                            // and the last entry processed decides the value: Match.any gives
                            // "aggregate", and anything else gives "StaticSegment".
                            cfg["value[conditions][condition_type]"] = (Types.Campaign.Match.any == entry.Key) ? "aggregate" : "StaticSegment";
                            // The field name gets the "interests-" prefix here, so callers pass
                            // only the bare field identifier.
                            cfg.Add("value[conditions][" + i + "][field]", "interests-" + obj.Field);
                            cfg.Add("value[conditions][" + i + "][op]", obj.Op);
                            cfg.Add("value[conditions][" + i + "][value]", obj.Value);
                            // Extra is optional and is sent only when it has visible text.
                            if (!string.IsNullOrWhiteSpace(obj.Extra)) cfg.Add("value[conditions][" + i + "][extra]", obj.Extra);

                            // Numbering restarts at zero for each dictionary entry. Add throws
                            // ArgumentException on a repeated key, so one call can carry the
                            // conditions of only one non-empty entry.
                            i++;
                        }
                    }
                    else
                    {
                        // A null condition list sends an empty "value" instead of any conditions.
                        cfg.Add("value", "");
                    }
                }
            }
            else if (t == typeof(Types.Campaign.Content.Base))
            {

                Types.Campaign.Content.Base v = Value as Types.Campaign.Content.Base;

                // Only the text part of the content is sent. The type match is exact, so a
                // subclass of Base falls through to the error branch.
                cfg.Add("value[text]", v.Text);
            }
            else if (t == typeof(Types.MCList<string>))
            {
                Types.MCList<string> v = Value as Types.MCList<string>;
                int i = 0;
                foreach (string s in v)
                {
                    // Items are numbered from zero in enumeration order, such as value[0] and
                    // value[1].
                    cfg.Add("value[" + i + "]", s);
                    i++;
                }
            }
            else
            {
                // Returns without any request, in the same {"error": ...} shape that the server
                // replies use.
                return "{\"error\":\"invalid object type\"}";
            }

            return SendRequest("campaign-update", cfg);
        }

        public bool CampaignDelete(string CampaignID)
        {
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg.Add("cid", CampaignID);

            string result = SendRequest("campaign-delete", cfg);
            bool r;
            // A plain boolean reply is the normal answer. bool.TryParse ignores case and
            // surrounding whitespace, so "true" and "True" both succeed.
            if (bool.TryParse(result, out r)) return r;

            // Any reply that is neither a boolean nor JSON makes JObject.Parse throw a
            // JsonReaderException.
            JObject obj = JObject.Parse(result);

            if (obj.SelectToken("error") != null) throw new Exception(obj.SelectToken("error").ToString());

            // A JSON reply without "error" still counts as failure.
            return false;
        }
        public CampaignList Campaigns(Dictionary<string, string> Filters)
        {

            // The filters go out unchanged as the request fields, so their keys must be the API's
            // own parameter names.
            string result = SendRequest("campaigns", Filters);
            CampaignList objResult = new CampaignList();

            JObject obj = JObject.Parse(result);

            if (obj.SelectToken("error") != null) throw new Exception(obj.SelectToken("error").ToString());

            // A reply without "total" or "data" makes SelectToken return null, and the following
            // ToString throws a NullReferenceException.
            objResult.Total = Convert.ToInt32(obj.SelectToken("total").ToString());

            JArray campaigns = JArray.Parse(obj.SelectToken("data").ToString());
            foreach (JToken campaign in campaigns)
            {
                CampaignData c = new CampaignData();
                // Only id and title are copied from each campaign, and every other field in the
                // data item is dropped.
                c.Id = campaign.SelectToken("id").ToString();
                c.Title = campaign.SelectToken("title").ToString();
                objResult.Data.Add(c);
            }

            return objResult;
        }

        public CampaignList Campaigns()
        {
            // An empty dictionary sends no filters at all.
            return Campaigns(new Dictionary<string, string>());
        }
        public bool CampaignSendTest(string CampaignID, List<string> Test_Emails)
        {

            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg.Add("cid", CampaignID.Trim());
            int i = 0;
            foreach (string email in Test_Emails)
            {
                // Addresses are numbered from zero, so two emails give test_emails[0] and
                // test_emails[1]. A null list throws in the foreach before any request is made.
                cfg.Add("test_emails[" + i + "]", email);
                i++;
            }

            string result = SendRequest("campaign-send-test", cfg);

            bool r;
            if (bool.TryParse(result, out r)) return r;

            JObject obj = JObject.Parse(result);

            if (obj.SelectToken("error") != null) throw new Exception(obj.SelectToken("error").ToString());

            return false;
        }
        public CampaignResult CampaignSchedule(string CampaignID, string schedule_time, string schedule_time_b)
        {

            Dictionary<string, string> cfg = new Dictionary<string, string>();

            string sc_time_format = string.Format("{0:yyyy-MM-dd HH:mm:ss}", schedule_time);

            cfg.Add("cid", CampaignID.Trim());
            cfg.Add("schedule_time", sc_time_format);

            // The second time is optional and is sent only when it is non-empty.
            if (!string.IsNullOrEmpty(schedule_time_b))
            {
                string sc_time_b_format = string.Format("{0:yyyy-MM-dd HH:mm:ss}", schedule_time_b);

                cfg.Add("schedule_time_b", sc_time_b_format);
            }

            string result = SendRequest("campaign-schedule", cfg);
            string ResultMessage = "";
            bool ResultBool;
            // A success or a plain false reply gets an empty Message.
            if (bool.TryParse(result, out ResultBool))
            {
                CampaignResult objResult = new CampaignResult();
                objResult.Success = ResultBool;
                objResult.Message = ResultMessage;

                return objResult;

            }
            else
            {
                try
                {
                    JObject obj = JObject.Parse(result);
                    // A JSON reply without "error" makes SelectToken return null, so ToString
                    // throws. The catch below turns that, and any unparsable reply, into an empty
                    // message instead of an exception.
                    ResultMessage = obj.SelectToken("error").ToString();
                }
                catch (Exception)
                {
                    ResultMessage = "";
                }

                CampaignResult objResult = new CampaignResult();
                objResult.Success = false;
                objResult.Message = ResultMessage;

                return objResult;

            }
        }
        /// <summary>
        /// Follows the same reply handling as CampaignSchedule: it never throws for a server error
        /// and reports it through Success and Message.
        /// </summary>
        public CampaignResult CampaignUnSchedule(string CampaignID)
        {

            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg.Add("cid", CampaignID.Trim());

            string result = SendRequest("campaign-unschedule", cfg);
            string ResultMessage = "";
            bool ResultBool;
            if (bool.TryParse(result, out ResultBool))
            {
                CampaignResult objResult = new CampaignResult();
                objResult.Success = ResultBool;
                objResult.Message = ResultMessage;

                return objResult;

            }
            else
            {
                try
                {
                    JObject obj = JObject.Parse(result);
                    ResultMessage = obj.SelectToken("error").ToString();
                }
                catch (Exception)
                {
                    ResultMessage = "";
                }

                CampaignResult objResult = new CampaignResult();
                objResult.Success = false;
                objResult.Message = ResultMessage;

                return objResult;

            }
        }
        /// <summary>
        /// Handles replies exactly like CampaignUnSchedule, only with a different method name.
        /// </summary>
        public CampaignResult CampaignSendNow(string CampaignID)
        {

            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg.Add("cid", CampaignID.Trim());

            string result = SendRequest("campaign-send-now", cfg);
            string ResultMessage = "";
            bool ResultBool;
            if (bool.TryParse(result, out ResultBool))
            {
                CampaignResult objResult = new CampaignResult();
                objResult.Success = ResultBool;
                objResult.Message = ResultMessage;

                return objResult;

            }
            else
            {
                try
                {
                    JObject obj = JObject.Parse(result);
                    ResultMessage = obj.SelectToken("error").ToString();
                }
                catch (Exception)
                {
                    ResultMessage = "";
                }

                CampaignResult objResult = new CampaignResult();
                objResult.Success = false;
                objResult.Message = ResultMessage;

                return objResult;

            }


        }
        #endregion

        #region Campaign Stats Methods
        /// <summary>
        /// Null arguments pick defaults, and a JSON "error" reply throws. Each returned report
        /// carries its date, type and email, together with the server's total count.
        /// </summary>
        public Types.Campaign.Stats.AbuseReportData CampaignAbuseReports(
            string CampaignID
            , int? Start
            , int? Limit
            , DateTime? Since
            )
        {

            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg.Add("cid", CampaignID.Trim());
            // A null or non-positive start becomes "0". For example, -3 gives "0" and 50 gives
            // "50".
            cfg.Add("start", (Start == null) ? "0" : ((Start.Value <= 0) ? "0" : Start.Value.ToString()));
            // A null limit gives the default "25". Zero, negatives and anything from 1000 up all
            // become "1000". For example, 500 gives "500", while 0 and 2000 both give "1000".
            cfg.Add("limit", (Limit == null) ? "25" : ((Limit.Value <= 0 || Limit.Value >= 1000) ? "1000" : Limit.Value.ToString()));

            // HH is the 24-hour clock, so 3 pm is sent as 15:00:00.
            if (Since != null) cfg.Add("since", string.Format("{0:yyyy-MM-dd HH:mm:ss}", Since.Value));

            var result = SendRequest("campaign-abuse-reports", cfg);
            // Only this exact text counts as an empty reply. Any other spacing, such as "{}", goes
            // on to parsing.
            if (result.Equals("{ }"))
                return null;

            JObject obj = JObject.Parse(result);
            if (obj.SelectToken("error") != null) throw new Exception(obj.SelectToken("error").ToString());

            JArray obj_abuse_reports = JArray.Parse(obj.SelectToken("data").ToString());
            Types.MCList<Types.Campaign.Stats.AbuseReport> abuse_reports = new Types.MCList<Types.Campaign.Stats.AbuseReport>();
            foreach (var r in obj_abuse_reports)
            {

                Types.MCDateTime retport_date = new Types.MCDateTime();
                // An empty or whitespace date becomes default(DateTime). Otherwise
                // Convert.ToDateTime parses the text with the current culture.
                retport_date.Value = (!string.IsNullOrWhiteSpace(r.SelectToken("date").ToString())) ? Convert.ToDateTime(r.SelectToken("date").ToString()) : new DateTime();
                abuse_reports.Add(new Types.Campaign.Stats.AbuseReport(
                    retport_date
                    , r.SelectToken("type").ToString()
                    , r.SelectToken("email").ToString()
                    ));
            }

            // Total comes from the server and can exceed the number of reports in this page.
            return new Types.Campaign.Stats.AbuseReportData(Convert.ToInt32(obj.SelectToken("total").ToString()), abuse_reports);
        }
        public Types.Campaign.Stats.AbuseReportData CampaignAbuseReports(string CampaignID)
        {
            // Passing nulls gives start 0, limit 25 and no since filter.
            return CampaignAbuseReports(CampaignID, null, null, null);
        }
        public Types.Campaign.Stats.AbuseReportData CampaignAbuseReports(string CampaignID, int? Start, int? Limit)
        {
            return CampaignAbuseReports(CampaignID, Start, Limit, null);
        }

        public Types.Campaign.Stats.AbuseReportData CampaignAbuseReports(string CampaignID, DateTime? Since)
        {
            return CampaignAbuseReports(CampaignID, null, null, Since);
        }
        #endregion
    }
}
