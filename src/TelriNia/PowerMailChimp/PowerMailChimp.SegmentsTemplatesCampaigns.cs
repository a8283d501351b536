/*
 * Wraps several list, template and campaign calls of a remote mailing-list API. Each public method
 * gathers its arguments, mostly trimmed, into a string dictionary of form parameters, then hands
 * it with an endpoint path to SendRequest. It turns the returned text into a result. Calls that
 * answer with a bare value, such as a segment id or the word true, check for that value first;
 * otherwise the text is parsed as JSON, and an error property is raised as an Exception carrying
 * its text. Other responses are walked token by token into the package's result types, and two
 * overloads only forward with fixed extra arguments.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TelriNia.PowerMailChimp
{
    public partial class PowerMailChimp
    {
        #region ListStaticSegmentAdd

        /// <summary>
        /// Adds a static segment to a list and returns its id.
        /// </summary>
        public int ListStaticSegmentAdd(string ListID, string Name)
        {
            var MCParams = new Dictionary<string, string>();
            // Both arguments are trimmed before sending, so a null ListID or Name throws
            // NullReferenceException before any request is made.
            MCParams.Add("id", ListID.Trim());
            MCParams.Add("name", Name.Trim());

            var Response = SendRequest("/lists/static-segment-add.json", MCParams);

            int Seg_ID;

            // A successful call answers with the bare number, e.g. the text 42 returns 42; any
            // other text is read as a JSON object.
            if (int.TryParse(Response, out Seg_ID))
            {
                return Seg_ID;
            }
            else
            {
                // Non-numeric text that is not valid JSON makes Parse throw; a JSON object without
                // an error property falls through to -1.
                var Result = JObject.Parse(Response);

                if (Result.SelectToken("error") != null) throw new Exception(Result.SelectToken("error").ToString());

                return -1;
            }

        }
        #endregion

        #region ListStaticSegmentMembersAdd

        /// <summary>
        /// Adds a batch of members to a static segment.
        /// </summary>
        public List<ListStaticSegmentAddMembersResults> ListStaticSegmentMembersAdd(string ListID, int Seg_ID, List<string> Batch)
        {
            var MCParams = new Dictionary<string, string>();
            MCParams.Add("id", ListID.Trim());
            MCParams.Add("seg_id", Seg_ID.ToString().Trim());
            // Each address becomes its own indexed key, e.g. two addresses give batch[0][email]
            // and batch[1][email]; an empty batch sends only id and seg_id.
            for (int i = 0; i < Batch.Count; i++)
                MCParams.Add("batch[" + i + "][email]", Batch[i].Trim());

            var Response = SendRequest("/lists/static-segment-members-add.json", MCParams);
            var Results = new List<ListStaticSegmentAddMembersResults>();

            JArray MCResponse;
            // The success response is expected to be a JSON array; when parsing it as an array
            // fails, the catch reads the text as an object instead.
            try
            {
                MCResponse = JArray.Parse(Response);
                if (MCResponse.SelectToken("error") != null) throw new Exception(MCResponse.SelectToken("error").ToString());
            }
            catch
            {

                // Here the response is treated as an object: an error property is raised,
                // otherwise the still empty list is returned.
                var Result = JObject.Parse(Response);
                if (Result.SelectToken("error") != null) throw new Exception(Result.SelectToken("error").ToString());
                return Results;
            }

            // Each array element becomes one result holding its success value and one error entry
            // per item of its errors array, each built from code, error and email.
            foreach (var MC in MCResponse)
            {
                var MCResults = new ListStaticSegmentAddMembersResults();

                // Success is converted from the token's text, so it must be an integer string.
                MCResults.Success = Convert.ToInt32(MC.SelectToken("success").ToString());

                foreach (var Error in MC.SelectToken("errors"))
                {
                    var UpdateError = new ListStaticSegmentAddMembersError(Error.SelectToken("code").ToString(),
                        Error.SelectToken("error").ToString(),
                        Error.SelectToken("email").ToString());

                    MCResults.Errors.Add(UpdateError);

                }

                Results.Add(MCResults);

            }
            return Results;
        }
        #endregion

        #region ListInterestGroupUpdate
        /// <summary>
        /// Allows you to update a specific interest group.
        /// </summary>
        public bool ListInterestGroupUpdate(string ListID, string OldName, string NewName, int GroupingID)
        {
            var MCParams = new Dictionary<string, string>();
            MCParams.Add("id", ListID.Trim());
            MCParams.Add("old_name", OldName.Trim());
            MCParams.Add("new_name", NewName.Trim());
            MCParams.Add("grouping_id", GroupingID.ToString().Trim());

            var Response = SendRequest("/lists/interest-group-update.json", MCParams);

            // Whitespace and case are ignored, so True or "true " also count as success; any other
            // text must be a JSON object, and the method returns false when it carries no error.
            if (Response.Trim().ToLower() == "true") { return true; }
            else
            {
                var Result = JObject.Parse(Response);
                if (Result.SelectToken("error") != null) throw new Exception(Result.SelectToken("error").ToString());
                return false;
            }

        }

        /// <summary>
        /// Allows you to update a specific interest group.
        /// </summary>
        public bool ListInterestGroupUpdate(string ListID, string OldName, string NewName)
        {
            // Forwards with a grouping id of 1.
            return ListInterestGroupUpdate(ListID, OldName, NewName, 1);

        }
        #endregion

        #region ListTemplates
        /// <summary>
        /// Retrieves the user's templates.
        /// Returns an Id and name for each match. 
        /// </summary>
        /// <param name="types"> (optional) determines the type of templates returned </param>
        /// <param name="category">(optional) filter by template category</param>
        /// <param name="inactives">(optional) inactive template view options</param>
        public List<ListTemplatesResults> ListTemplateResults(Template_Types_Options types, string category, Template_Inactives_Options inactives)
        {

            var MCParams = new Dictionary<string, string>();

            // Type flags are sent only when an options object is given; a flag whose string form
            // is empty or whitespace falls back to true for user and false for gallery and base.
            if (types != null)
            {
                MCParams.Add("types[user]", string.IsNullOrWhiteSpace(types.User.ToString()) ? "true" : types.User.ToString());
                MCParams.Add("types[gallery]", string.IsNullOrWhiteSpace(types.Gallery.ToString()) ? "false" : types.Gallery.ToString());
                MCParams.Add("types[base]", string.IsNullOrWhiteSpace(types.Base.ToString()) ? "false" : types.Base.ToString());
            }

            // Category is sent even when empty, and a null category throws on Trim.
            MCParams.Add("category", category.Trim());

            // Inactive flags are sent only with an options object, and blank values default to
            // false.
            if (inactives != null)
            {
                MCParams.Add("inactives[include]", string.IsNullOrWhiteSpace(inactives.Include.ToString()) ? "false" : inactives.Include.ToString());
                MCParams.Add("inactives[only]", string.IsNullOrWhiteSpace(inactives.Only.ToString()) ? "false" : inactives.Only.ToString());
            }

            var Response = SendRequest("/templates/list.json", MCParams);

            var Results = new List<ListTemplatesResults>();

            var Result = JObject.Parse(Response);
            if (Result.SelectToken("error") != null) throw new Exception(Result.SelectToken("error").ToString());


            // Only the user property of the response is read; other top-level groups are skipped,
            // so gallery or base templates do not reach the result even when requested.
            foreach (var res in Result)
            {

                if (!string.IsNullOrWhiteSpace(res.Key) && res.Key.Equals("user"))
                {
                    foreach (var MC in res.Value)
                    {
                        // Each template must carry id, name, layout, date_created, type and
                        // active; id goes through Convert.ToInt32 and active through
                        // Convert.ToBoolean, so e.g. "true" becomes true.
                        var MCResult = new ListTemplatesResults(
                            Convert.ToInt32(MC.SelectToken("id").ToString()),
                            MC.SelectToken("name").ToString(),
                            MC.SelectToken("layout").ToString(),
                            MC.SelectToken("date_created").ToString(),
                            MC.SelectToken("type").ToString(),
                            Convert.ToBoolean(MC.SelectToken("active").ToString())
                        );

                        Results.Add(MCResult);
                    }
                }

            }
            return Results;
        }
        #endregion

        #region GetTemplateInfo

        /// <summary>
        /// Allows you to get specific details about a template.
        /// </summary>
        /// <param name="tid">The template to pull</param>
        /// <param name="types">The types of campaigns available (see the Types Object)</param>
        /// <returns>The template details.</returns>
        public TemplateInfo GetTemplateInfo(int tid, Template_Info_Types_Options types)
        {

            var MCParams = new Dictionary<string, string>();

            MCParams.Add("tid", tid.ToString());

            // Without an options object no type parameter is sent; with one, a blank Type is sent
            // as user.
            if (types != null)
            {
                MCParams.Add("type", string.IsNullOrWhiteSpace(types.Type) ? "user" : types.Type);
            }

            var Response = SendRequest("/templates/info.json", MCParams);

            var MCR = new TemplateInfo();
            var Returned = JObject.Parse(Response);
            if (Returned.SelectToken("error") != null) throw new Exception(Returned.SelectToken("error").ToString());


            // Any exception inside this walk returns MCR with the properties filled so far instead
            // of propagating.
            try
            {
                foreach (var res in Returned)
                {
                    var key = res.Key;
                    var value = res.Value;

                    if (key == "default_content")
                    {
                        MCR.DefaultContent = new Dictionary<string, string>();
                        // For each child, the last string among its values becomes the value and
                        // the text before the first colon of its string form becomes the key; two
                        // children giving the same key make Add throw, which ends the walk through
                        // the outer catch.
                        foreach (var MC in value)
                        {
                            var Values = MC.Values();
                            var HTML = MC.ToString();
                            string DefaultValue = string.Empty;
                            string DefaultKey = string.Empty;

                            foreach (string val in Values) { DefaultValue = val; }
                            try
                            {
                                string[] strArray = HTML.Split(':'); if (strArray != null && strArray.Length > 0) DefaultKey = strArray[0];
                            }
                            catch { }
                            MCR.DefaultContent.Add(DefaultKey, DefaultValue);
                        }
                    }

                    if (key == "sections")
                    {
                        // Sections holds one entry per array element, each element's string form.
                        MCR.Sections = new List<string>();
                        foreach (var MC in value)
                        {
                            var HTML = MC.ToString();
                            MCR.Sections.Add(HTML);
                        }
                    }

                    // Source and preview are copied as the string forms of their tokens.
                    if (key == "source")
                    {
                        MCR.Source = value.ToString();
                    }

                    if (key == "preview")
                    {
                        MCR.Preview = value.ToString();
                    }

                }
            }
            catch { return MCR; }

            return MCR;
        }
        #endregion

        #region Campaigns
        /// <summary>
        /// Allows you to return a list of campaigns (including fully populated segmentation data).
        /// </summary>
        /// <param name="Campaign_ID">The id of the campaign to retrieve.</param>
        public Types.Campaign.Campaigns Campaigns(string Campaign_ID)
        {
            var MCParams = new Dictionary<string, string>();
            MCParams.Add("cid", Campaign_ID.Trim());

            var Response = SendRequest("/campaigns/list.json", MCParams);

            var Returned = JObject.Parse(Response);
            if (Returned.SelectToken("error") != null) throw new Exception(Returned.SelectToken("error").ToString());

            // The data array is re-parsed from its string form, and each element becomes one
            // CampaignsDataItem.
            var CampaignResults = JArray.Parse(Returned.SelectToken("data").ToString());
            var MCCampResults = new Types.MCList<Types.Campaign.CampaignsDataItem>();
            foreach (var camp in CampaignResults)
            {

                Types.MCDateTime ps_time;
                ps_time = new Types.MCDateTime();

                // A blank publish_time leaves ps_time at its default; otherwise the text goes
                // through Convert.ToDateTime, which reads it with the current culture.
                if (!string.IsNullOrWhiteSpace(camp.SelectToken("publish_time").ToString())) ps_time.Value = Convert.ToDateTime(camp.SelectToken("publish_time").ToString());

                Types.Campaign.SegmentOptions SegmentOpts = null;

                // A segment_opts value of false, in any letter case, keeps SegmentOpts null.
                if (camp.SelectToken("segment_opts") != null && !camp.SelectToken("segment_opts").ToString().Equals("false", StringComparison.OrdinalIgnoreCase))
                {

                    var CampaignSegmentConditions = new List<Types.Campaign.SegmentCondition>();

                    var SegmentOpts2 = JObject.Parse(camp.SelectToken("segment_opts").ToString());

                    // Only the exact text all gives Match.All; any other match value, including
                    // All in another case, gives Match.Any.
                    var SegmentMatch = SegmentOpts2.SelectToken("match").ToString() == "all" ? Types.Campaign.Match.All : Types.Campaign.Match.Any;

                    // SegmentOptions is built only when conditions exist, so segment_opts without
                    // conditions still leaves SegmentOpts null.
                    if (SegmentOpts2.SelectToken("conditions") != null)
                    {
                        var SegmentOptsConditions = JArray.Parse(SegmentOpts2.SelectToken("conditions").ToString());

                        foreach (JObject SO in SegmentOptsConditions)
                        {

                            var SegmentOptsConditionsValueList = new Types.MCList<string>();
                            // Each condition's value must be a JSON array, and its items are
                            // collected as strings.
                            var SOValueList = JArray.Parse(SO.SelectToken("value").ToString());
                            foreach (JValue val in SOValueList)
                            {
                                SegmentOptsConditionsValueList.Add(val.ToString());
                            }

                            // The third constructor argument is the number of values as text, e.g.
                            // three values pass "3"; the values themselves are attached through
                            // ValueList afterwards.
                            var item = new Types.Campaign.SegmentCondition(
                                SO.SelectToken("field").ToString(),
                                SO.SelectToken("op").ToString(),
                                SegmentOptsConditionsValueList.Count.ToString());

                            item.ValueList = SegmentOptsConditionsValueList;

                            CampaignSegmentConditions.Add(item);

                        }

                        SegmentOpts = new Types.Campaign.SegmentOptions(SegmentMatch, CampaignSegmentConditions);

                    }


                }


                // Status is matched to the enum names ignoring case; an unknown status makes
                // Enum.Parse throw ArgumentException.
                var campResuly = new Types.Campaign.CampaignsDataItem(camp.SelectToken("id").ToString(),
                (Types.Campaign.Status)Enum.Parse(typeof(Types.Campaign.Status), camp.SelectToken("status").ToString(), true),
                camp.SelectToken("subject").ToString(),
                ps_time) { SegmentOpts = SegmentOpts };

                MCCampResults.Add(campResuly);

            }

            // The count comes from the response's total property, not from the number of items
            // collected.
            var MCResp = new Types.Campaign.Campaigns(Convert.ToInt32(Returned.SelectToken("total").ToString()), MCCampResults);

            return MCResp;
        }

        /// <summary>
        /// Allows you to return a list of campaigns.
        /// </summary>
        /// <param name="Filters">The campaign filters to apply.</param>
        public Types.Campaign.Campaigns Campaigns(Types.Campaign.Filter Filters)
        {
            // Passes the filters on together with the fixed values 0 and 25.
            return Campaigns(Filters, 0, 25);
        }
        #endregion
    }
}
