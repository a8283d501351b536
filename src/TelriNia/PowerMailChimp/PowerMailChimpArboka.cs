/*
 * Wraps two list calls to a remote mail service and turns their JSON replies into typed objects.
 * Each method builds a string dictionary of parameters, passes it to SendRequest with a method
 * name, parses the returned text with Json.NET, and throws if a top-level "error" token is
 * present. Lists maps each list entry and its nested stats onto Data and Stats objects, using
 * fallback values for absent fields. ListMemberInfo posts a list id and indexed e-mail addresses.
 * It splits the reply into per-member data items and per-address errors, then wraps them with the
 * reply's success and error counts.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TelriNia;
using TelriNia.PowerMailChimp.Types;



namespace TelriNia.PowerMailChimp
{

    public partial class PowerMailChimp
    {
        /// <summary>
        /// Filters are passed to SendRequest unchanged; the parameterless overload below sends an
        /// empty dictionary.
        /// </summary>
        public MCList Lists(Dictionary<string,string> Filters)
        {
            JObject mcOutput = JObject.Parse(SendRequest("lists", Filters));

            // Any "error" token, whatever its value, aborts the call, and its text becomes the
            // exception message.
            if (mcOutput.SelectToken("error") != null) { throw new Exception(mcOutput.SelectToken("error").ToString()); };
                
            // One Data and one Stats instance are filled per list entry, then replaced after being
            // stored.
            MCList GetListsResult = new MCList();
            Data d = new Data();
            Stats s = new Stats();
            // Total is taken from the reply before the data node is checked.
            GetListsResult.Total = Convert.ToInt32(mcOutput.SelectToken("total").ToString());

            // An absent or empty data node returns a new MCList rather than GetListsResult, so the
            // Total read above is not part of what the caller receives.
            if (mcOutput.SelectToken("data") == null || !mcOutput.SelectToken("data").HasValues) { return new MCList(); };

                // The data node is re-serialized and parsed as an array, so a data value that is
                // not a JSON array throws here.
                foreach (JToken member in JArray.Parse(mcOutput.SelectToken("data").ToString()))
                {
                    // Absent fields fall back to fixed values: empty strings for text, -1 for
                    // web_id, true for the two flags and 2 for list_rating.
                    d.Id = member.SelectToken("id") != null ? member.SelectToken("id").ToString() : string.Empty;
                    d.Web_id = member.SelectToken("web_id") != null ? Convert.ToInt32(member.SelectToken("web_id").ToString()) : -1;
                    d.Name = member.SelectToken("name") != null ? member.SelectToken("name").ToString() : string.Empty;
                    d.Date_created = member.SelectToken("date_created") != null ? member.SelectToken("date_created").ToString() : string.Empty;
                    d.Email_type_option = member.SelectToken("email_type_option") != null ? Convert.ToBoolean(member.SelectToken("email_type_option").ToString()) : true;
                    d.Use_awesomebar = member.SelectToken("use_awesomebar") != null ? Convert.ToBoolean(member.SelectToken("use_awesomebar").ToString()) : true;
                    d.Default_from_name = member.SelectToken("default_from_name") != null ? member.SelectToken("default_from_name").ToString() : string.Empty;
                    d.Default_from_email = member.SelectToken("default_from_email") != null ? member.SelectToken("default_from_email").ToString() : string.Empty;
                    d.Default_subject = member.SelectToken("default_subject") != null ? member.SelectToken("default_subject").ToString() : string.Empty;
                    d.Default_language = member.SelectToken("default_language") != null ? member.SelectToken("default_language").ToString() : string.Empty;
                    d.List_rating = member.SelectToken("list_rating") != null ? Convert.ToDecimal(member.SelectToken("list_rating").ToString()) : 2;
                    
                    // Stats are read only when the node exists and has children; otherwise s keeps
                    // the values a new Stats starts with.
                    if (member.SelectToken("stats") != null && member.SelectToken("stats").HasValues)
                    {
                        JObject stats_token = JObject.Parse(member.SelectToken("stats").ToString());
                        // Each absent count becomes -1, so -1 marks "not supplied" as distinct
                        // from a real zero.
                        s.Member_count = stats_token.SelectToken("member_count") != null ? Convert.ToInt32(stats_token.SelectToken("member_count").ToString()) : -1;
                        s.Unsubscribe_count = stats_token.SelectToken("unsubscribe_count") != null ? Convert.ToInt32(stats_token.SelectToken("unsubscribe_count").ToString()) : -1;
                        s.Cleaned_count = stats_token.SelectToken("cleaned_count") != null ? Convert.ToInt32(stats_token.SelectToken("cleaned_count").ToString()) : -1;
                        s.Member_count_since_send = stats_token.SelectToken("member_count_since_send") != null ? Convert.ToInt32(stats_token.SelectToken("member_count_since_send").ToString()) : -1;
                        s.Cleaned_count_since_send = stats_token.SelectToken("cleaned_count_since_send") != null ? Convert.ToInt32(stats_token.SelectToken("cleaned_count_since_send").ToString()) : -1;
                        s.Campaign_count = stats_token.SelectToken("campaign_count") != null ? Convert.ToInt32(stats_token.SelectToken("campaign_count").ToString()) : -1;
                        s.Grouping_count = stats_token.SelectToken("grouping_count") != null ? Convert.ToInt32(stats_token.SelectToken("grouping_count").ToString()) : -1;
                        s.Group_count = stats_token.SelectToken("group_count") != null ? Convert.ToInt32(stats_token.SelectToken("group_count").ToString()) : -1;
                        s.Merge_var_count = stats_token.SelectToken("merge_var_count") != null ? Convert.ToInt32(stats_token.SelectToken("merge_var_count").ToString()) : -1;
                        // Rates also fall back to -1 when the token is JSON null. Otherwise the
                        // double is converted with Convert.ToInt32, which rounds half to even: 2.5
                        // becomes 2, 3.5 becomes 4 and 12.7 becomes 13.
                        s.Avg_sub_rate = stats_token.SelectToken("avg_sub_rate") != null && stats_token.SelectToken("avg_sub_rate").Type != JTokenType.Null ? Convert.ToInt32((double)stats_token.SelectToken("avg_sub_rate")) : -1;
                        s.Avg_unsub_rate = stats_token.SelectToken("avg_unsub_rate") != null && stats_token.SelectToken("avg_unsub_rate").Type != JTokenType.Null ? Convert.ToInt32((double)stats_token.SelectToken("avg_unsub_rate")) : -1;
                        s.Target_sub_rate = stats_token.SelectToken("target_sub_rate") != null && stats_token.SelectToken("target_sub_rate").Type != JTokenType.Null ? Convert.ToInt32((double)stats_token.SelectToken("target_sub_rate")) : -1;
                        s.Open_rate = stats_token.SelectToken("open_rate") != null && stats_token.SelectToken("open_rate").Type != JTokenType.Null ? Convert.ToInt32((double)stats_token.SelectToken("open_rate")) : -1;
                        s.Click_rate = stats_token.SelectToken("click_rate") != null && stats_token.SelectToken("click_rate").Type != JTokenType.Null ? Convert.ToInt32((double)stats_token.SelectToken("click_rate")) : -1;
                    }

                    // A Stats entry is added for every list, even when the stats node was absent.
                    d.Stats.Add(s);
                    GetListsResult.Data.Add(d);
                    // Fresh objects are created after storing so the next entry starts unset.
                    // Without this, a list lacking stats would inherit the previous list's stat
                    // values in s.
                    s = new Stats();
                    d = new Data();
                }

            return GetListsResult;
        }
        public MCList Lists()
        {
            // The same request is sent with no filter parameters.
            return Lists(new Dictionary<string,string>());            
        }

        /// <summary>
        /// Returns member details for the given addresses. Per-address failures are collected
        /// rather than thrown, and only a top-level error throws.
        /// </summary>
        public Types.List.MemberInfo ListMemberInfo(string ListID, IEnumerable<string> Emails)
        {
            Dictionary<string, string> postvars = new Dictionary<string, string>();
            // These start as string tokens and are reassigned only when the member's reply
            // includes clients or segments.
            JToken clientsNode = string.Empty;
            JToken staticSegments = string.Empty;
            JObject jo_mergeVars = new JObject();
            JObject jo_location = new JObject();
            // mi_DataItems and mi_Errors accumulate across every member, while geo, clients and
            // segments are rebuilt for each member further down.
            MCList<Types.List.MemberInfoDataItem> mi_DataItems = new MCList<Types.List.MemberInfoDataItem>();
            MCList<Types.List.EmailError> mi_Errors = new MCList<Types.List.EmailError>();
            MCList<Types.List.MemberStaticSegment> mi_StatSegment = new MCList<Types.List.MemberStaticSegment>();
            MCList<Types.List.Client> mi_Clients = new MCList<Types.List.Client>();
            Types.List.Geo mi_Geo = null;
            // Counter that gives each address its own indexed key.
            int emailNum = 0;

            // Add listID (required)
            postvars.Add("id", ListID.Trim());

            foreach (var email in Emails)
            {
                // Addresses become emails[0], emails[1] and so on in enumeration order, so
                // repeated addresses still get distinct keys. A null Emails throws in the foreach,
                // and a null ListID throws at Trim above.
                postvars.Add("emails[" + emailNum++ + "]", email);
            }

            // The reply is expected to hold data, success_count and error_count nodes, all read
            // below.
            string strListjo = SendRequest("listMemberInfo", postvars);
            JObject jo = JObject.Parse(strListjo);

            // Check for overall Error=true
            if (jo.SelectToken("error") != null)
            {
                // Only a reply-level error reaches here; per-address errors appear inside the data
                // array.
                throw new Exception(jo.SelectToken("error").ToString());
            }

            // Get data node of returned JSON
            JArray jo_dataNode = JArray.Parse(jo.SelectToken("data").ToString());

            // Each element is either an error entry (email plus error) or a full member record.
            foreach (JToken member in jo_dataNode)
            {
                // Check for Email specific errors
                if (member.SelectToken("error") != null)
                {
                    // The error is stored with its address so the caller can tell which lookups
                    // failed.
                    mi_Errors.Add(new Types.List.EmailError(member.SelectToken("email").ToString(), member.SelectToken("error").ToString()));

                    // Move to next member if error exists
                    continue;
                }

                // Geo, clients and static segments are this member's own, empty unless given below.
                mi_Geo = null;
                // Reset here so a member without clients or segments does not reuse the previous
                // member's lists.
                mi_Clients = new MCList<Types.List.Client>();
                mi_StatSegment = new MCList<Types.List.MemberStaticSegment>();

                // Make sure correct C# datetime object is returned for an empty date string
                MCDateTime dtTimestamp = new MCDateTime();
                // A blank or whitespace timestamp gives default(DateTime), DateTime.MinValue,
                // rather than a parse exception. Non-blank text is parsed with Convert.ToDateTime
                // under the current culture.
                dtTimestamp.Value = !String.IsNullOrWhiteSpace(member.SelectToken("timestamp").ToString())
                    ? Convert.ToDateTime(member.SelectToken("timestamp").ToString())
                    : default(DateTime);

                // last_changed follows the same blank-to-MinValue rule as timestamp.
                MCDateTime dtLaststamp = new MCDateTime();
                dtLaststamp.Value = !String.IsNullOrWhiteSpace(member.SelectToken("last_changed").ToString())
                    ? Convert.ToDateTime(member.SelectToken("last_changed").ToString())
                    : default(DateTime);

                // Parse JSON mergeVars node
                jo_mergeVars = JObject.Parse(member.SelectToken("merges").ToString());

                // Create mergeVar object
                Types.List.Merges mergeVars = new Types.List.Merges();

                // mergeVars is a JObject, so we need to use SelectToken to grab the node directly.
                mergeVars.Add("EMAIL", jo_mergeVars.SelectToken("EMAIL") != null ? jo_mergeVars.SelectToken("EMAIL").ToString() : String.Empty);
                // Only these five merge keys are copied; any other merge fields in the reply are
                // not kept, and an absent key is stored as an empty string.
                mergeVars.Add("FNAME", jo_mergeVars.SelectToken("FNAME") != null ? jo_mergeVars.SelectToken("FNAME").ToString() : String.Empty);
                mergeVars.Add("LNAME", jo_mergeVars.SelectToken("LNAME") != null ? jo_mergeVars.SelectToken("LNAME").ToString() : String.Empty);
                mergeVars.Add("MTITLE", jo_mergeVars.SelectToken("MTITLE") != null ? jo_mergeVars.SelectToken("MTITLE").ToString() : String.Empty);
                mergeVars.Add("MTEMLATE", jo_mergeVars.SelectToken("MTEMLATE") != null ? jo_mergeVars.SelectToken("MTEMLATE").ToString() : String.Empty);

                // If geo data is attached, parse it out. Create default geocoordinate for empty location
                if (member.SelectToken("geo").HasValues && !member.SelectToken("geo").ToString().Contains("_empty_"))
                {
                    // Geo is built only when the node has children and its text does not contain
                    // "_empty_"; otherwise mi_Geo stays null for this member.
                    jo_location = JObject.Parse(member.SelectToken("geo").ToString());
                    // All seven geo fields must be present: a missing one throws on ToString, and
                    // non-numeric text throws in the conversions.
                    mi_Geo = new Types.List.Geo(Convert.ToDouble(jo_location.SelectToken("latitude").ToString()), 
                                                Convert.ToDouble(jo_location.SelectToken("longitude").ToString()), 
                                                Convert.ToInt32(jo_location.SelectToken("dstoff").ToString()), 
                                                Convert.ToInt32(jo_location.SelectToken("gmtoff").ToString()), 
                                                jo_location.SelectToken("timezone").ToString(), 
                                                jo_location.SelectToken("region").ToString(), 
                                                jo_location.SelectToken("cc").ToString());
                }

                // The clients node is read as a single object, so at most one Client is added per
                // member.
                if (member.SelectToken("clients").HasValues && !member.SelectToken("clients").ToString().Contains("_empty_"))
                {
                    mi_Clients = new MCList<Types.List.Client>();
                    clientsNode = JObject.Parse(member.SelectToken("clients").ToString());
                    mi_Clients.Add(new Types.List.Client( clientsNode.SelectToken("name").ToString(), clientsNode.SelectToken("icon_url").ToString()));
                }

                // Static segments use the same "_empty_" test as geo and clients, but are read as
                // an array.
                if (member.SelectToken("static_segment_members").HasValues && !member.SelectToken("static_segment_members").ToString().Contains("_empty_"))
                {
                    mi_StatSegment = new MCList<Types.List.MemberStaticSegment>();
                    staticSegments = JArray.Parse(member.SelectToken("static_segment_members").ToString());

                    foreach (JToken segment in staticSegments)
                    {
                        // Each segment's id is converted to int, while name and date_added stay as
                        // strings.
                        mi_StatSegment.Add(new Types.List.MemberStaticSegment(Convert.ToInt32(segment.SelectToken("id").ToString()), 
                                                                    segment.SelectToken("name").ToString(), 
                                                                    segment.SelectToken("date_added").ToString()));
                    }
                }

                // Add successful Member data
                mi_DataItems.Add(
                                    new Types.List.MemberInfoDataItem(member.SelectToken("web_id").ToString(), 
                                                              member.SelectToken("id").ToString(), 
                                                              (Types.List.EmailType)Enum.Parse(typeof(Types.List.EmailType), member.SelectToken("email_type").ToString(), true), 
                                                              member.SelectToken("status").ToString(), 
                                                              member.SelectToken("ip_signup").ToString(), 
                                                              Convert.ToInt32(member.SelectToken("member_rating").ToString()), 
                                                              dtTimestamp, 
                                                              Convert.ToInt32(member.SelectToken("web_id").ToString()), 
                                                              member.SelectToken("euid").ToString(), 
                                                              mergeVars, 
                                                              member.SelectToken("ip_opt").ToString(), 
                                                              dtLaststamp, 
                                                              new Types.MCDict<string,string>(), 
                                                              mi_Geo, 
                                                              mi_Clients, 
                                                              mi_StatSegment));               
            // End of foreach loop
            }

            MCNull<int> successCount = new MCNull<int>();
            // HasValue is true only for a positive count: a reply with success_count 0 gives Value
            // 0 and HasValue false.
            successCount.Value = Convert.ToInt32(jo.SelectToken("success_count").ToString());
            successCount.HasValue = successCount.Value > 0;

            MCNull<int> errorCount = new MCNull<int>();
            errorCount.Value = Convert.ToInt32(jo.SelectToken("error_count").ToString());
            // error_count follows the same rule, so zero errors report HasValue false.
            errorCount.HasValue = errorCount.Value > 0;



            // Counts come from the reply's own totals, not from the sizes of mi_DataItems and
            // mi_Errors.
            return new Types.List.MemberInfo(successCount,
                                             errorCount,
                                             mi_DataItems,
                                             mi_Errors);
        }// End of ListMemberInfo Function

    }// End of Class
}// End of Namespace
