/*
 * Reads campaign report data and maps each JSON reply into typed result objects. Every full
 * overload follows the same path. It builds a parameter dictionary with the trimmed campaign id
 * and clamped start and limit values, and calls SendRequest. It then parses the reply as JSON and
 * throws if an "error" token is present. Finally it converts the "data" token into a list or
 * dictionary, paired with the reply's "total". The shorter overloads only pass null paging values
 * or an empty status, so the defaults below apply. Only the AIM-all and members queries return
 * null when the raw reply equals ConstantStrings.ERROR.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using TelriNia.PowerMailChimp.Types;
using TelriNia.PowerMailChimp.Types.Campaign.ReportData;
using TelriNia.PowerMailChimp.Types.Campaign.Stats;


namespace TelriNia.PowerMailChimp
{
    public partial class PowerMailChimp
    {
        #region EmailStatsAIMAll
        public EmailStatsAIMAll CampaignEmailStatsAIMAll(string CampaignID, Int32? Start, Int32? Limit)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("cid", CampaignID.Trim());

            // A null or non-positive Start becomes "0". For example, -5 gives "0" and 20 gives
            // "20".
            values.Add("start", Start.HasValue ? (Start.Value > 0 ? Start.Value.ToString() : "0") : "0");
            // Only limits from 1 to 999 pass through; anything else, including null, becomes
            // "1000". For example, 250 gives "250", while 0, 1000 and 5000 all give "1000".
            values.Add("limit", Limit.HasValue ? (Limit.Value > 0 && Limit.Value < 1000 ? Limit.Value.ToString() : "1000") : "1000");

            String response = SendRequest("campaignEmailStatsAIMAll", values);

            // The sentinel is compared before parsing, so an error reply that is not JSON never
            // reaches JObject.Parse.
            if (response.Equals(ConstantStrings.ERROR)) return null;

            JObject responseData = JObject.Parse(response);
            if (responseData.SelectToken("error") != null) throw new Exception(responseData.SelectToken("error").ToString());

            // Each property of the "data" object becomes one key, mapped to the list of actions
            // listed under it.
            MCDict<string, MCList<EmailAction>> dict = new MCDict<string, MCList<EmailAction>>();

            // The check compares total's text with "0". A zero total skips parsing and returns the
            // empty dictionary.
            if (!responseData.SelectToken("total").ToString().Equals("0")) //we have data
            {
                // When "data" comes back as the empty-array constant instead of an object, the
                // empty dictionary is returned. Parsing that array as a JObject would throw.
                if (responseData.SelectToken("data").ToString().Equals(ConstantStrings.EMPTY_ARRAY)) //api bug
                    return new EmailStatsAIMAll(Convert.ToInt32(responseData.SelectToken("total").ToString()), dict);

                JObject data = JObject.Parse(responseData.SelectToken("data").ToString());

                Int32 total = data.Count;
                JEnumerable<JToken> children = data.Children();
                foreach (JToken item in children)
                {
                    // Each child of a JObject is a JProperty. Its value is enumerated as one
                    // JObject per action.
                    JToken value = ((JProperty)item).Value;

                    MCList<EmailAction> list = new MCList<EmailAction>();

                    foreach (JObject action in value)
                    {
                        // The action name is matched case-insensitively against ActionType. An
                        // unknown name makes Enum.Parse throw an ArgumentException.
                        ActionType actionType = (ActionType)Enum.Parse(typeof(ActionType), action.SelectToken("action").ToString(), true);
                        // The timestamp text is parsed with Convert.ToDateTime, which uses the
                        // current culture's date format.
                        MCDateTime timestamp = new MCDateTime() { Value = Convert.ToDateTime(action.SelectToken("timestamp").ToString()) };
                        list.Add(new EmailAction(actionType, timestamp, action.SelectToken("url").ToString(), action.SelectToken("type").ToString()));
                    }

                    dict.Add(((JProperty)item).Name, list);
                }

                return new EmailStatsAIMAll(Convert.ToInt32(responseData.SelectToken("total").ToString()), dict);
            }

            return new EmailStatsAIMAll(Convert.ToInt32(responseData.SelectToken("total").ToString()), dict);
        }

        /// <summary>
        /// This overload sends start "0" and limit "1000".
        /// </summary>
        public EmailStatsAIMAll CampaignEmailStatsAIMAll(string CampaignID)
        {

            return CampaignEmailStatsAIMAll(CampaignID, null, null);
        }
        #endregion

        #region Members
        public Members CampaignMembers(string CampaignID, String Status, Int32? Start, Int32? Limit)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("cid", CampaignID.Trim());
            values.Add("start", Start.HasValue ? (Start.Value > 0 ? Start.Value.ToString() : "0") : "0");
            // Limits from 1 to 14999 pass through; anything else becomes "15000". For example, 500
            // gives "500", and 15000 or 20000 give "15000".
            values.Add("limit", Limit.HasValue ? (Limit.Value > 0) && (Limit.Value < 15000) ? Limit.Value.ToString() : "15000" : "15000");

            // The status filter is added only when it is not blank, so the overloads that pass
            // string.Empty leave it out of the request.
            if (!String.IsNullOrWhiteSpace(Status)) values.Add("status", Status);

            String response = SendRequest("campaignMembers", values);

            if (response.Equals(ConstantStrings.ERROR)) return null;

            JObject responseData = JObject.Parse(response);
            if (responseData.SelectToken("error") != null) throw new Exception(responseData.SelectToken("error").ToString());

            MCList<MembersDataItem> dict = new MCList<MembersDataItem>();

            if (!responseData.SelectToken("total").ToString().Equals("0")) //we have data
            {
                JArray data = JArray.Parse(responseData.SelectToken("data").ToString());
                foreach (JToken item in data)
                {
                    // Each status is matched case-insensitively against SendStatus, and an unknown
                    // value throws.
                    SendStatus status = (SendStatus)Enum.Parse(typeof(SendStatus), item.SelectToken("status").ToString(), true);
                    // The sent_date value is kept as text rather than converted to a date.
                    dict.Add(new MembersDataItem(item.SelectToken("email").ToString(), status, item.SelectToken("member_id").ToString(), item.SelectToken("sent_date").ToString()));
                }
                return new Members(Convert.ToInt32(responseData.SelectToken("total").ToString()), dict);
            }

            return new Members(Convert.ToInt32(responseData.SelectToken("total").ToString()), dict) ;
        }

        public Members CampaignMembers(string CampaignID, String Status)
        {

            return CampaignMembers(CampaignID, Status, null, null);
        }

        public Members CampaignMembers(string CampaignID, Int32? Start, Int32? Limit)
        {

            return CampaignMembers(CampaignID, string.Empty, Start, Limit);
        }

        public Members CampaignMembers(string CampaignID)
        {

            return CampaignMembers(CampaignID, string.Empty, null, null);
        }
        #endregion

        #region OpenedAIM
        public OpenedAIM CampaignOpenedAIM(string CampaignID, Int32? Start, Int32? Limit)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("cid", CampaignID.Trim());
            values.Add("start", Start.HasValue ? (Start.Value > 0 ? Start.Value.ToString() : "0") : "0");
            // The fallback here is "2000", but any value up to 14999 is still accepted. For
            // example, 14999 gives "14999", while null or 20000 give "2000".
            values.Add("limit", Limit.HasValue ? (Limit.Value > 0) && (Limit.Value < 15000) ? Limit.Value.ToString() : "2000" : "2000");

            String response = SendRequest("campaignOpenedAIM", values);

            // The reply goes straight to JObject.Parse, so a reply that is not JSON makes the
            // parse throw.
            JObject responseData = JObject.Parse(response);
            if (responseData.SelectToken("error") != null) throw new Exception(responseData.SelectToken("error").ToString());

            JArray data = JArray.Parse(responseData.SelectToken("data").ToString());

            MCList<OpensData> list = new MCList<OpensData>();

            foreach (JToken item in data)
                list.Add(new OpensData(item.SelectToken("email").ToString(), Convert.ToInt32(item.SelectToken("opens").ToString())));

            // The explicit JToken-to-int conversion reads "total" as a number, not by converting
            // its text.
            return new OpenedAIM((int)responseData.SelectToken("total"), list);
        }

        public OpenedAIM CampaignOpenedAIM(string CampaignID)
        {

            return CampaignOpenedAIM(CampaignID, null, null);
        }
        #endregion

        #region NotOpenedAIM
        public NotOpenedAIM CampaignNotOpenedAIM(string CampaignID, Int32? Start, Int32? Limit)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("cid", CampaignID.Trim());
            values.Add("start", Start.HasValue ? (Start.Value > 0 ? Start.Value.ToString() : "0") : "0");
            values.Add("limit", Limit.HasValue ? (Limit.Value > 0) && (Limit.Value < 15000) ? Limit.Value.ToString() : "15000" : "15000");

            String response = SendRequest("campaignNotOpenedAIM", values);

            JObject responseData = JObject.Parse(response);
            if (responseData.SelectToken("error") != null) throw new Exception(responseData.SelectToken("error").ToString());

            JArray data = JArray.Parse(responseData.SelectToken("data").ToString());

            MCList<String> list = new MCList<String>();

            // Each array element is stored as its plain text.
            foreach (JToken item in data)
                list.Add(item.ToString());

            return new NotOpenedAIM((int)responseData.SelectToken("total"), list);
        }

        public NotOpenedAIM CampaignNotOpenedAIM(string CampaignID)
        {

            return CampaignNotOpenedAIM(CampaignID, null, null);
        }
        #endregion

        #region ClickDetailAIM
        public ClickDetailAIM CampaignClickDetailAIM(string CampaignID, string URL, Int32? Start, Int32? Limit)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("cid", CampaignID.Trim());
            // URL is trimmed like the campaign id, so a null URL throws a NullReferenceException
            // before any request is sent.
            values.Add("url", URL.Trim());
            values.Add("start", Start.HasValue ? (Start.Value > 0 ? Start.Value.ToString() : "0") : "0");
            // Limits are clamped the same way as in the members query: 1 to 14999 pass through,
            // and anything else becomes "15000".
            values.Add("limit", Limit.HasValue ? (Limit.Value > 0) && (Limit.Value < 15000) ? Limit.Value.ToString() : "15000" : "15000");

            String response = SendRequest("campaignClickDetailAIM", values);

            JObject responseData = JObject.Parse(response);
            if (responseData.SelectToken("error") != null) throw new Exception(responseData.SelectToken("error").ToString());

            JArray data = JArray.Parse(responseData.SelectToken("data").ToString());

            MCList<ClickDetail> list = new MCList<ClickDetail>();

            foreach (JToken item in data)
                list.Add(new ClickDetail(item.SelectToken("email").ToString(), Convert.ToInt32(item.SelectToken("clicks").ToString())));

            return new ClickDetailAIM((int)responseData.SelectToken("total"), list);
        }

        public ClickDetailAIM CampaignClickDetailAIM(string CampaignID, string URL)
        {
            return CampaignClickDetailAIM(CampaignID, URL, null, null);
        }
        #endregion
    }
}
