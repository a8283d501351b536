/*
 * Builds a JSON list of template details for the calling user from the TelriNia PowerMailChimp
 * client, as one POExtension whose Execute gets the Dynamics services. Execute first reads the Api
 * Key from pow_powerpackconfiguration records, then the pow_user text of the configuration record
 * whose id is the calling user's id. A non-blank pow_user string is split into name fragments that
 * choose template folders, and templates are then fetched folder by folder; a blank one leads to
 * one template request with no folder id. The output is
 * {"Templates":[{"Folder":[...]},{"Error":"..."}]}, and a thrown exception yields the same shape
 * with an empty Folder array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;

using Microsoft.Xrm.Sdk;

using TelriNia.PowerMailChimp;
using TelriNia.PowerMailChimp.Types;
using TelriNia.Xrm.Common;

using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using ColumnSet = Microsoft.Xrm.Sdk.Query.ColumnSet;
using ConditionExpression = Microsoft.Xrm.Sdk.Query.ConditionExpression;
using FilterExpression = Microsoft.Xrm.Sdk.Query.FilterExpression;
using QueryExpression = Microsoft.Xrm.Sdk.Query.QueryExpression;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    public class TemplateList : POExtension
    {
        public TemplateList()
        {
        }

        /// <summary>
        /// Returns JSON text in every path: problems found while building the list go into the
        /// Error value, and exceptions are turned into the same layout by the catch block.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider,
            IOrganizationService service)
        {
            string strReturn = string.Empty;

            try
            {
                string strErr = string.Empty;

                // GetApiKey throws when the Api Key or Server record is missing or blank; that
                // exception lands in the catch below and its message becomes the Error text.
                var strKey = GetApiKey(service);

                var strUserId = GetApiUser(serviceProvider, service);

                var templateListResults = new List<TemplateListResult>();
                // A non-blank pow_user value turns on folder filtering; folders stays empty unless
                // the folder request returned at least one folder, and GetUserSystemFolders can
                // return null, hence the null check before fetching templates.
                if (!string.IsNullOrWhiteSpace(strUserId))
                {
                    var folderData = GetFolderTemplates(strKey);

                    List<FolderListResult> folders = new List<FolderListResult>();

                    if (folderData != null && folderData.Count > 0)
                        folders = GetUserSystemFolders(strUserId, folderData);
                    
                    if (folders != null && folders.Count > 0)
                        templateListResults = GetTemplateListResults(strKey, folders);
                    
                    // Counts template lists, one per matched folder, not templates; a matched
                    // folder that holds no templates still leaves strErr empty.
                    if (templateListResults.Count == 0) strErr = "Templates not found. Please populate first or contact the system administrator";

                }
                else
                {
                    // With no pow_user value, one request without a folder id is made, and its
                    // result is added to the list whatever it holds.
                    templateListResults.Add(GetTemplateListResult(strKey));
         
                    if (templateListResults.Count == 0) strErr = "Templates not found. Please populate first or contact the system administrator";

                }

                // The using blocks dispose the writers only after sw.ToString() has captured the
                // finished text.
                using (StringWriter sw = new StringWriter())
                using (JsonTextWriter w = new JsonTextWriter(sw))
                {
                    w.WriteStartObject();
                    w.WritePropertyName("Templates");
      
                    w.WriteStartArray();

                    // The first array element gets the templates of every folder flattened into
                    // one Folder array; the second element holds the Error text, which stays empty
                    // when nothing went wrong.
                    w.WriteStartObject();
                    w.WritePropertyName("Folder");
             
                    w.WriteStartArray();

                    foreach (TemplateListResult templateListResult in templateListResults)
                    {
                        if (templateListResult.UserTemplates == null || templateListResult.UserTemplates.Count == 0)
                            continue;

                        foreach (TemplateListInfo templateListInfo in templateListResult.UserTemplates)
                        {
                            // Entries with a TemplateID below 1 are left out of the output.
                            if (templateListInfo.TemplateID < 1)
                                continue;
                            w.WriteStartObject();
                            w.WritePropertyName("TemplateID");
                            w.WriteValue(templateListInfo.TemplateID);
                            w.WritePropertyName("Name");
                            w.WriteValue(templateListInfo.Name);
                            w.WritePropertyName("Layout");
                            w.WriteValue(templateListInfo.Layout);
                            w.WritePropertyName("EditSource");
                            w.WriteValue(templateListInfo.EditSource);
                            w.WritePropertyName("DateCreated");
                            // Only the date part is kept, and ToShortDateString follows the
                            // current culture, so the same date can be written differently on
                            // servers with other locales.
                            w.WriteValue(Convert.ToDateTime(templateListInfo.DateCreated).Date.ToShortDateString());
                            w.WriteEndObject();
                        }

                    }

                    w.WriteEndArray();
                    w.WriteEndObject();


                    w.WriteStartObject();
                    w.WritePropertyName("Error");
                    w.WriteValue(strErr);
                    w.WriteEndObject();

                    w.WriteEndArray();
                    w.WriteEndObject();

                    strReturn = sw.ToString();
                }
            }
            catch (Exception err)
            {
                // Same layout as the success path, with an empty Folder array and the exception
                // message as Error.
                using (StringWriter sw = new StringWriter())
                using (JsonTextWriter w = new JsonTextWriter(sw))
                {
                    w.WriteStartObject();
                    w.WritePropertyName("Templates");

                    w.WriteStartArray();

                    w.WriteStartObject();
                    w.WritePropertyName("Folder");

                    w.WriteStartArray();
                    w.WriteEndArray();
                    w.WriteEndObject();

                    w.WriteStartObject();
                    w.WritePropertyName("Error");
                    w.WriteValue(err.Message);
                    w.WriteEndObject();

                    w.WriteEndArray();
                    w.WriteEndObject();

                    strReturn = sw.ToString();
                }
            }

            return strReturn;
        }

        /// <summary>
        /// Fetches the Server and Api Key records of pow_powerpackconfiguration in one OR query,
        /// requires both values to be non-blank and returns only the key; the server value is
        /// lowercased but here serves only as the presence check.
        /// </summary>
        private string GetApiKey(IOrganizationService service)
        {
            var serverCondition = new ConditionExpression
            {
                Operator = ConditionOperator.Equal,
                AttributeName = "pow_record",
                Values = { "Server" }
            };

            var apiKeyCondition = new ConditionExpression
            {
                Operator = ConditionOperator.Equal,
                AttributeName = "pow_record",
                Values = { "Api Key" }
            };

            var filterExpression = new FilterExpression
            {
                FilterOperator = LogicalOperator.Or,
                Conditions = { serverCondition, apiKeyCondition }
            };
            var configQry = new QueryExpression("pow_powerpackconfiguration")
            {
                ColumnSet = new ColumnSet("pow_record", "pow_value"),
                Criteria = filterExpression
            };
            var config = service.RetrieveMultiple(configQry);
            if (config != null)
            {
                if (config.Entities.Count == 0)
                    throw new Exception("Could not find api key - has the configuration been populated?");

                var key = string.Empty;
                var server = string.Empty;
                // Records are read in the order the query returns them; a later record of the same
                // kind overwrites an earlier one.
                foreach (Entity entity in config.Entities)
                {
                    // Records lacking either column are skipped; GetAttributeValue would give null
                    // for a missing pow_value, and calling ToString on that would throw.
                    if (entity.Attributes.ContainsKey("pow_value") && entity.Attributes.ContainsKey("pow_record") )
                    {
                        if (entity.GetAttributeValue<string>("pow_record") == "Api Key") key = entity.GetAttributeValue<string>("pow_value").ToString();
                        if (entity.GetAttributeValue<string>("pow_record") == "Server") server = entity.GetAttributeValue<string>("pow_value").ToString().ToLower();
                    }

                }

                // Both the "Api Key" and the "Server" record must be there; the key is returned.
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(server)) throw new Exception("Could not load Api Configuration");
                return key;
            }
            else throw new Exception("Could not find api key - has the configuration been populated?");

            throw new Exception("Could not find api key - has the configuration been populated?");
        }

        /// <summary>
        /// Retrieves the configuration record whose id equals the calling user's id from the plugin
        /// execution context and returns its pow_user text, or an empty string when that text is
        /// null or blank; errors from Retrieve are not caught here and reach Execute's catch.
        /// </summary>
        private string GetApiUser(IServiceProvider xrmServices, IOrganizationService xrmService)
        {
            var execution = (IPluginExecutionContext)xrmServices.GetService(typeof(IPluginExecutionContext));

            var configRec = xrmService.Retrieve("pow_powerpackconfiguration", execution.UserId, new ColumnSet("pow_user"));
            var configUser = configRec.GetAttributeValue<string>("pow_user");

            return string.IsNullOrWhiteSpace(configUser) ? string.Empty : configUser;
        }

        /// <summary>
        /// Lists folders of the template type for the given key; Execute passes them on only to be
        /// matched by name in GetUserSystemFolders.
        /// </summary>
        private MCList<FolderListResult> GetFolderTemplates(string strKey)
        {
            var pmc = new TelriNia.PowerMailChimp.PowerMailChimp(strKey, "");
            return pmc.FoldersList(Folder.Type.Template);

        }

        private TemplateListResult GetTemplateListResult(string strKey)
        {
            var pmc = new TelriNia.PowerMailChimp.PowerMailChimp(strKey, "");
            const bool includeDragDrop = true;
            const string category = null;
            return pmc.TemplatesList(new TemplateFilters {IncludeDragDrop = includeDragDrop, Category = category});

        }
        

        /// <summary>
        /// Makes one TemplatesList call per folder, in folder order, and returns the results in
        /// that order; the same filters object is reused, with FolderID overwritten before each
        /// call.
        /// </summary>
        private List<TemplateListResult> GetTemplateListResults(string strKey , List<FolderListResult> folders)
        {
            var pmc = new TelriNia.PowerMailChimp.PowerMailChimp(strKey, "");
            var filters = new TemplateFilters();


            var templateList = new List<TemplateListResult>();
            foreach (var folder in folders)
            {
                filters.FolderID = folder.FolderId.ToString();

                filters.IncludeDragDrop = true;
                templateList.Add(pmc.TemplatesList(filters));

            }

            return templateList;

        }

        private List<FolderListResult> GetUserSystemFolders(string userStr , MCList<FolderListResult> folderListResults)
        {
            string[] templateStr = userStr.Split(new[] { "UserTemplateSys(", "*/," }, StringSplitOptions.RemoveEmptyEntries);
            // Stays null when the split yields no pieces, which is why Execute checks for null
            // before using the result.
            List<FolderListResult> folders = null;

            foreach (string uStr in templateStr)
            {
                // Pieces containing Active Directory have that text removed before matching, so
                // "Active DirectorySales" matches as "Sales"; a piece that is only Active
                // Directory becomes empty, and an empty fragment is contained in every folder
                // name, so every folder matches.
                if (uStr.Contains("Active Directory"))
                {
                    string replaced = uStr.Replace("Active Directory", "");
                    // Matching is a case-insensitive substring test on trimmed folder names; the
                    // first piece creates the list and later pieces append to it, so a folder
                    // matched by two pieces appears twice and its templates are fetched twice.
                    if (folders == null)
                        folders = folderListResults.Where(c => c.FolderName.Trim().ToLower().Contains(replaced.ToLower().Trim())).ToList();
                    else
                    {
                        var filtered = folderListResults.Where(c => c.FolderName.Trim().ToLower().Contains(replaced.ToLower().Trim())).ToList();
                        foreach (var folderListResult in filtered)
                        {
                            folders.Add(folderListResult);
                        }
                    }
                    
                }
                else
                {
                    // Same matching without the removal; because the fragment is trimmed, a piece
                    // of only whitespace also matches every folder.
                    if (folders == null)
                        folders = folderListResults.Where(c => c.FolderName.ToLower().Trim().Contains(uStr.ToLower().Trim())).ToList();
                    else
                    {
                        var filtered = folderListResults.Where(c => c.FolderName.Trim().ToLower().Contains(uStr.ToLower().Trim())).ToList();
                        foreach (var folderListResult in filtered)
                        {
                            folders.Add(folderListResult);
                        }
                    }
                    
                }

            }

            return folders;

        }
    }
}
