/*
 * Wraps the list-related calls of a remote service. Each method builds a flat dictionary of string
 * parameters, passes it with a method name to SendRequest, and interprets the text that comes
 * back. A reply may be a bare scalar such as true, false or an integer, or JSON. An "error" token
 * in a JSON reply is raised as an Exception carrying its text, while other unexpected replies
 * become false, -1 or an empty list. Shorter overloads fill in default flags and call the full
 * versions, and no state is kept between calls apart from what SendRequest itself uses.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace TelriNia.PowerMailChimp
{
    public partial class PowerMailChimp
    {
        #region List_Methods

        /// <summary>
        /// The reply must be a JSON object, or JObject.Parse throws. A top-level "error" aborts the
        /// whole call. Failures for single addresses arrive in "errors" and are returned in the
        /// result alongside the add, update and error counts.
        /// </summary>
        public BatchSubscribe ListBatchSubscribe(string ListID, Dictionary<string, string> Batch, bool Double_Optin, bool Update_Existing, bool Replace_Interests)
        {
            var Input = new Dictionary<string, string>();

            Input.Add("id", ListID);
            // The three flags are sent as "true" or "false", in lower case as in the other calls.
            Input.Add("double_optin", Double_Optin.ToString().ToLower());
            Input.Add("update_existing", Update_Existing.ToString().ToLower());
            Input.Add("replace_interests", Replace_Interests.ToString().ToLower());

            // Batch entries are copied unchanged after the fixed keys, so they must already use
            // the service's parameter names. A Batch key equal to "id" or one of the three flag
            // names makes Dictionary.Add throw ArgumentException before anything is sent.
            foreach (var r in Batch)
                Input.Add(r.Key, r.Value);

            var KeyVals = SendRequest("listBatchSubscribe", Input);

            var JsonResponse = JObject.Parse(KeyVals);

            if (JsonResponse.SelectToken("error") != null)
                throw new Exception(JsonResponse.SelectToken("error").ToString());

            var Errors = new List<BatchError>();

            var ErrorEntry = new BatchError();

            if (JsonResponse.SelectToken("errors") != null)
            {
                foreach (var error in JsonResponse.SelectToken("errors"))
                {
                    ErrorEntry.Email = error.SelectToken("email").ToString();
                    ErrorEntry.Code = (int)error.SelectToken("code");
                    ErrorEntry.Message = error.SelectToken("error").ToString();

                    Errors.Add(ErrorEntry);

                    // A fresh instance is needed after each Add. Without it, every list element
                    // would be the same object and would show only the last error's values.
                    ErrorEntry = new BatchError();
                }
            }

            return new BatchSubscribe((int)JsonResponse.SelectToken("add_count"), (int)JsonResponse.SelectToken("update_count"), (int)JsonResponse.SelectToken("error_count"), Errors);
        }

        /// <summary>
        /// Defaults replace_interests to true.
        /// </summary>
        public BatchSubscribe ListBatchSubscribe(string ListID, Dictionary<string, string> Batch, bool Double_Optin, bool Update_Existing)
        {
            return ListBatchSubscribe(ListID, Batch, Double_Optin, Update_Existing, true);
        }

        /// <summary>
        /// Defaults update_existing to false and replace_interests to true.
        /// </summary>
        public BatchSubscribe ListBatchSubscribe(string ListID, Dictionary<string, string> Batch, bool Double_Optin)
        {
            return ListBatchSubscribe(ListID, Batch, Double_Optin, false, true);
        }

        /// <summary>
        /// Defaults to double opt-in, no update of existing members, and replacing interests.
        /// </summary>
        public BatchSubscribe ListBatchSubscribe(string ListID, Dictionary<string, string> Batch)
        {
            return ListBatchSubscribe(ListID, Batch, true, false, true);
        }

        /// <summary>
        /// ListID, Tag and Name are trimmed, so a null in any of them throws NullReferenceException
        /// before the request. With null Options only id, tag and name are sent. Otherwise every
        /// option key is sent, and the fallbacks ("text", "false", "true", "true", "") apply only
        /// when the option's ToString() text is blank. Field_Type is sent as its ToString() text
        /// without lowercasing, unlike the three flags.
        /// </summary>
        public bool ListMergeVarAdd(string ListID, string Tag, string Name, MergeVar_Options Options)
        {
            var Input = new Dictionary<string, string>();

            Input.Add("id", ListID.Trim());
            Input.Add("tag", Tag.Trim());
            Input.Add("name", Name.Trim());
            if (Options != null)
            {
                Input.Add("field_type", String.IsNullOrWhiteSpace(Options.Field_Type.ToString()) ? "text" : Options.Field_Type.ToString());
                Input.Add("req", String.IsNullOrWhiteSpace(Options.Req.ToString()) ? "false" : Options.Req.ToString().ToLower());
                Input.Add("public", String.IsNullOrWhiteSpace(Options.Public.ToString()) ? "true" : Options.Public.ToString().ToLower());
                Input.Add("show", String.IsNullOrWhiteSpace(Options.Show.ToString()) ? "true" : Options.Show.ToString().ToLower());
                Input.Add("default_value", String.IsNullOrWhiteSpace(Options.Default_Value) ? "" : Options.Default_Value.ToString());
            }

            var KeyVals = SendRequest("listMergeVarAdd", Input);

            // Only a literal "true", ignoring case and surrounding whitespace, counts as success.
            // Any other reply must be a JSON object, or JObject.Parse throws. An object without
            // "error" yields false.
            if (KeyVals.Trim().ToLower() == "true")
                return true;
            else
            {
                var JsonResponse = JObject.Parse(KeyVals);

                if (JsonResponse.SelectToken("error") != null)
                    throw new Exception(JsonResponse.SelectToken("error").ToString());

                return false;
            }
        }

        public bool ListMergeVarAdd(string ListID, string Tag, string Name)
        {
            // Sends no field options, leaving them to the service's own defaults.
            return ListMergeVarAdd(ListID, Tag, Name, null);
        }

        /// <summary>
        /// The reply is expected to be a JSON array, with one element per merge var. Missing tokens
        /// fall back to an empty string, false, order 0 or size 25. The first constructor argument
        /// is always a new empty list.
        /// </summary>
        public List<ListMergeVarsResults> ListMergeVars(string ListID)
        {
            var Input = new Dictionary<string, string>();

            Input.Add("id", ListID.Trim());

            var KeyVals = SendRequest("listMergeVars", Input);

            var Results = new List<ListMergeVarsResults>();

            try
            {
                var Array = JArray.Parse(KeyVals);

                if (Array.SelectToken("error") != null)
                    throw new Exception(Array.SelectToken("error").ToString());

                foreach (var r in Array)
                {
                    Results.Add(new ListMergeVarsResults(
                        new List<string>(),
                    (r.SelectToken("default") != null ? r.SelectToken("default").ToString() : string.Empty),
                    (r.SelectToken("field_type") != null ? r.SelectToken("field_type").ToString() : string.Empty),
                    (r.SelectToken("public") != null ? Convert.ToBoolean(r.SelectToken("public").ToString()) : false),
                    (r.SelectToken("name") != null ? r.SelectToken("name").ToString() : string.Empty),
                    (r.SelectToken("order") != null ? Convert.ToInt32(r.SelectToken("order").ToString()) : 0),
                    (r.SelectToken("req") != null ? Convert.ToBoolean(r.SelectToken("req").ToString()) : false),
                    (r.SelectToken("show") != null ? Convert.ToBoolean(r.SelectToken("show").ToString()) : false),
                    (r.SelectToken("size") != null ? Convert.ToInt32(r.SelectToken("size").ToString()) : 25),
                    (r.SelectToken("tag") != null ? r.SelectToken("tag").ToString() : string.Empty)));
                }
            }
            catch
            {
                // Reached when the try block fails, for example when the reply is an object rather
                // than an array. An object carrying "error" is rethrown with its text, and an
                // object without one returns the empty list.
                var Error = JObject.Parse(KeyVals);

                if (Error.SelectToken("error") != null)
                    throw new Exception(Error.SelectToken("error").ToString());

                return Results;
            }

            return Results;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any case, with surrounding whitespace, so a
        /// plain "false" reply returns false without reading JSON. Non-boolean text must be a JSON
        /// object, which is thrown if it has "error" and otherwise gives false.
        /// </summary>
        public bool ListMergeVarDel(string ListID, string MergeTag)
        {
            var Input = new Dictionary<string, string>();

            Input.Add("id", ListID.Trim());
            Input.Add("tag", MergeTag.Trim());

            var KeyVals = SendRequest("listMergeVarDel", Input);

            bool Results = false;

            if (bool.TryParse(KeyVals, out Results))
                return Results;
            else
            {
                var JsonResponse = JObject.Parse(KeyVals);

                if (JsonResponse.SelectToken("error") != null)
                    throw new Exception(JsonResponse.SelectToken("error").ToString());

                return Results;
            }
        }

        /// <summary>
        /// With Options given, req, public and show are always sent, using the same blank-text
        /// fallbacks as ListMergeVarAdd. Default value, new tag, new name and field type are sent
        /// only when non-blank, so blank values leave those settings out of the request. A null
        /// Options sends only id and tag.
        /// </summary>
        public bool ListMergeVarUpdate(string ListID, string MergeTag, MergeVar_Options Options)
        {
            var Input = new Dictionary<string, string>();

            Input.Add("id", ListID.Trim());
            Input.Add("tag", MergeTag.Trim());
            if (Options != null)
            {
                Input.Add("req", String.IsNullOrWhiteSpace(Options.Req.ToString()) ? "false" : Options.Req.ToString().ToLower());
                Input.Add("public", String.IsNullOrWhiteSpace(Options.Public.ToString()) ? "true" : Options.Public.ToString().ToLower());
                Input.Add("show", String.IsNullOrWhiteSpace(Options.Show.ToString()) ? "true" : Options.Show.ToString().ToLower());
                if (!String.IsNullOrWhiteSpace(Options.Default_Value)) Input.Add("default_value", Options.Default_Value.ToString());
                // Renames are sent under bracketed "options[...]" keys, unlike the other fields.
                if (!String.IsNullOrWhiteSpace(Options.NewTag)) Input.Add("options[new_tag]", Options.NewTag);
                if (!String.IsNullOrWhiteSpace(Options.NewName)) Input.Add("options[new_name]", Options.NewName);
                if (!String.IsNullOrWhiteSpace(Options.Field_Type.ToString())) Input.Add("field_type", Options.Field_Type.ToString());
            }

            var KeyVals = SendRequest("listMergeVarUpdate", Input);

            // Same reply handling as ListMergeVarAdd: a literal "true" is success, an error object
            // throws, and anything else gives false.
            if (KeyVals.Trim().ToLower() == "true")
                return true;

            var JsonResponse = JObject.Parse(KeyVals);

            if (JsonResponse.SelectToken("error") != null)
                throw new Exception(JsonResponse.SelectToken("error").ToString());

            return false;
        }

        /// <summary>
        /// Returns the new grouping's id when the reply is an integer. A non-integer reply must be
        /// a JSON object, which is thrown if it has "error" and otherwise gives -1.
        /// </summary>
        public int ListInterestGroupingAdd(string ID, string Name, GroupingType Type, IList<string> Groups)
        {
            var Input = new Dictionary<string, string>();

            Input.Add("id", ID);
            Input.Add("name", Name);
            // The type is sent lowercased in the service's spelling: RadioButton is "radio", as
            // ListInterestGroupings reads it.
            Input.Add("type", Type.ToString().ToLower().Replace("radiobutton", "radio"));

            var Count = 0;

            // Group names become indexed keys from zero. For example, ["Red", "Blue"] is sent as
            // groups[0][name]=Red and groups[1][name]=Blue.
            foreach (var grp in Groups)
            {
                Input.Add("groups[" + Count + "][name]", grp);
                Count++;
            }

            var KeyVals = SendRequest("listInterestGroupingAdd", Input);

            int IDtoRet;

            if (int.TryParse(KeyVals, out IDtoRet))
                return IDtoRet;
            else
            {
                var JsonResponse = JObject.Parse(KeyVals);

                if (JsonResponse.SelectToken("error") != null)
                    throw new Exception(JsonResponse.SelectToken("error").ToString());

                return -1;
            }
        }

        /// <summary>
        /// Tries the reply as an array first. JsonArray starts as an empty array, so an object
        /// reply without "error" falls through and returns an empty list.
        /// </summary>
        public List<InterestGrouping> ListInterestGroupings(string ListID)
        {
            var Input = new Dictionary<string, string>();

            Input.Add("id", ListID);

            var KeyVals = SendRequest("listInterestGroupings", Input);

            JArray JsonArray = new JArray();

            try
            {
                JsonArray = JArray.Parse(KeyVals);

                if (JsonArray.SelectToken("error") != null)
                    throw new Exception(JsonArray.SelectToken("error").ToString());
            }
            catch
            {
                var JsonResponse = JObject.Parse(KeyVals);

                if (JsonResponse.SelectToken("error") != null)
                {
                    // The error code checked here is treated as meaning the list has no groupings,
                    // so an empty list is returned. Any other error is thrown with its text.
                    if (JsonResponse.SelectToken("code").ToString().Equals("Invalid_Interests_GroupingError"))
                        return new List<InterestGrouping>();
                    else
                        throw new Exception(JsonResponse.SelectToken("error").ToString());
                }
            }

            var InterestGroupings = new List<InterestGrouping>();

            foreach (var grping in JsonArray)
            {
                var Intgrp = new List<InterestGroup>();

                var GroupParser = new InterestGroup();

                // Each group keeps bit and display order as text, while subscribers is converted
                // to int. A missing token throws NullReferenceException here.
                foreach (var grp in grping.SelectToken("groups"))
                {
                    GroupParser.Bit = grp.SelectToken("bit").ToString();
                    GroupParser.Name = grp.SelectToken("name").ToString();
                    GroupParser.DisplayOrder = grp.SelectToken("display_order").ToString();
                    GroupParser.Subscribers = Convert.ToInt32(grp.SelectToken("subscribers").ToString());

                    Intgrp.Add(GroupParser);

                    // A new instance is needed for each group, or every entry would reference the
                    // last one parsed.
                    GroupParser = new InterestGroup();
                }

                // Only "radio" is rewritten, to "radiobutton", so that it parses as RadioButton.
                // Every other type text passes through unchanged and must match a GroupingType
                // name, ignoring case, or Enum.Parse throws ArgumentException.
                var TypeCleaned = grping.SelectToken("type").ToString().ToLower();

                switch (TypeCleaned)
                {
                    case "radio":
                        TypeCleaned = TypeCleaned.Replace("radio", "radiobutton");
                        break;
                    case "dropdown":
                        TypeCleaned = TypeCleaned.Replace("dropdown", "dropdown");
                        break;
                    case "checkboxes":
                        TypeCleaned = TypeCleaned.Replace("checkboxes", "checkboxes");
                        break;
                    case "hidden":
                        TypeCleaned = TypeCleaned.Replace("hidden", "hidden");
                        break;
                }

                // The grouping id is read as int, while its display order stays text.
                var InterestGrouping = new InterestGrouping((int)grping.SelectToken("id"),
                    grping.SelectToken("name").ToString(),
                    (GroupingType)Enum.Parse(typeof(GroupingType), TypeCleaned, true),
                    grping.SelectToken("display_order").ToString(),
                    Intgrp);

                InterestGroupings.Add(InterestGrouping);

                Intgrp = new List<InterestGroup>();
            }

            return InterestGroupings;
        }

        /// <summary>
        /// grouping_id is added only when non-blank. The reply is read as a boolean, or else as a
        /// JSON object that is thrown if it has "error" and otherwise gives false.
        /// </summary>
        public bool ListInterestGroupAdd(string ListID, string Group_Name, string Grouping_ID)
        {
            var Input = new Dictionary<string, string>();

            Input.Add("id", ListID);
            Input.Add("group_name", Group_Name);
            if (!string.IsNullOrWhiteSpace(Grouping_ID)) Input.Add("grouping_id", Grouping_ID);

            var KeyVals = SendRequest("listInterestGroupAdd", Input);

            bool IDtoRet;

            if (bool.TryParse(KeyVals, out IDtoRet))
                return IDtoRet;
            else
            {
                var JsonResponse = JObject.Parse(KeyVals);

                if (JsonResponse.SelectToken("error") != null)
                    throw new Exception(JsonResponse.SelectToken("error").ToString());

                return false;
            }
        }

        public bool ListInterestGroupAdd(string ListID, string Group_Name)
        {
            // Passes a null grouping id, so no grouping_id key is sent.
            return ListInterestGroupAdd(ListID, Group_Name, null);
        }

        /// <summary>
        /// Unlike ListInterestGroupAdd, the grouping id is always sent, as decimal text, and the
        /// reply is handled the same way.
        /// </summary>
        public bool ListInterestGroupDel(string ListID, string Group_Name, int Grouping_ID)
        {
            var Input = new Dictionary<string, string>();

            Input.Add("id", ListID);
            Input.Add("group_name", Group_Name);
            Input.Add("grouping_id", Grouping_ID.ToString());

            var KeyVals = SendRequest("listInterestGroupDel", Input);

            bool IDtoRet;

            if (bool.TryParse(KeyVals, out IDtoRet))
                return IDtoRet;
            else
            {
                var JsonResponse = JObject.Parse(KeyVals);

                if (JsonResponse.SelectToken("error") != null)
                    throw new Exception(JsonResponse.SelectToken("error").ToString());

                return false;
            }
        }

        #endregion

    }
}
