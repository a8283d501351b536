/*
 * Wraps two API calls made through SendRequest: the account's folders of one type, and its user
 * templates with optional filters. Each call parses the JSON answer, throws an Exception carrying
 * the text of an "error" member if there is one, and then maps each returned item to a result
 * object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TelriNia.PowerMailChimp.Types;

namespace TelriNia.PowerMailChimp
{
    public partial class PowerMailChimp
    {
        #region Folders and Templates

        /// <summary>The account's folders of one type (folders/list).</summary>
        public MCList<FolderListResult> FoldersList(Folder.Type type)
        {
            // The enum name is lowercased, so Folder.Type.Campaign is sent as "campaign".
            var args = new Dictionary<string, string> { { "type", type.ToString().ToLower() } };
            string response = SendRequest("folders/list", args);

            JToken json = JToken.Parse(response);
            // Only an object answer is checked for "error"; the folders are then read by
            // enumerating the answer item by item.
            if (json is JObject && json.SelectToken("error") != null) throw new Exception(json.SelectToken("error").ToString());

            var folders = new MCList<FolderListResult>();
            foreach (JToken folder in json)
                folders.Add(new FolderListResult
                {
                    FolderId = (int)folder.SelectToken("folder_id"),
                    FolderName = (string)folder.SelectToken("name"),
                    DateCreated = (string)folder.SelectToken("date_created"),
                });
            return folders;
        }

        /// <summary>The account's user templates that the filters let through (templates/list).</summary>
        public TemplateListResult TemplatesList(TemplateFilters filters)
        {
            // Only user templates are asked for. Category and folder are sent only when they are
            // not blank, and include_drag_and_drop is always sent, as "true" or "false".
            var args = new Dictionary<string, string> { { "types[user]", "true" } };
            if (!string.IsNullOrWhiteSpace(filters.Category)) args.Add("filters[category]", filters.Category);
            if (!string.IsNullOrWhiteSpace(filters.FolderID)) args.Add("filters[folder_id]", filters.FolderID);
            args.Add("filters[include_drag_and_drop]", filters.IncludeDragDrop.ToString().ToLower());
            string response = SendRequest("templates/list", args);

            JObject json = JObject.Parse(response);
            if (json.SelectToken("error") != null) throw new Exception(json.SelectToken("error").ToString());

            var result = new TemplateListResult();
            // A missing "user" array gives no templates, and a missing edit_source reads as false.
            foreach (JToken template in json.SelectToken("user") ?? new JArray())
                result.UserTemplates.Add(new TemplateListInfo
                {
                    TemplateID = (int)template.SelectToken("id"),
                    Name = (string)template.SelectToken("name"),
                    Layout = (string)template.SelectToken("layout"),
                    EditSource = (bool?)template.SelectToken("edit_source") ?? false,
                    DateCreated = (string)template.SelectToken("date_created"),
                });
            return result;
        }

        #endregion
    }
}
