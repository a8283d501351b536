/*
 * Builds the list of MailChimp lists that the current CRM user may see and returns it as a JSON
 * string. Execute reads an API key from connectionconfiguration records through GetApiKey, fetches
 * all lists with RetrieveMCList, and narrows them with SetListPermission using a text filter
 * stored on the calling user's systemuser record. The remaining lists are sorted by name and
 * copied into MCListOutput objects for writing. Any exception is caught and reported in the same
 * JSON shape, with an empty Data array and the exception message as Error.
 */
using System;
using Newtonsoft.Json;
using System.IO;

using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;
using TelriNia.PowerMailChimp;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    public class MailChimpList : POExtension
    {
        /// <summary>
        /// The result always has the shape {"Tasks":[{"Data":[...]},{"Error":"..."}]} and Error is
        /// an empty string when lists were found, so callers must read Data and Error together;
        /// failures are reported inside the JSON, not thrown.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            #region Variables
            string returnedTasks = string.Empty;
            string error = string.Empty;
            List<MCListOutput> mcListCollection = new List<MCListOutput>();
            #endregion

            #region Retrieve API Key and MailChimp Lists
            try
            {
                string apiKey = GetApiKey(service);
               
               MCList outMCList = RetrieveMCList(apiKey);

                // The two messages separate "MailChimp returned nothing" from "lists exist but the
                // user's filter matched none"; in both cases the JSON below is still written, with
                // an empty Data array.
                if (outMCList != null && outMCList.Data != null && outMCList.Data.Count > 0)
                {
                   outMCList = SetListPermission(outMCList, serviceProvider, service);
                    // Sort Alphabetically A-Z
                    if (outMCList != null && outMCList.Data != null && outMCList.Data.Count > 0)
                    {
                        //sort
                        outMCList.Data = outMCList.Data.OrderBy(m => m.Name).ToList();
                        // Only Id, Name and Date_created are carried over, and the creation date
                        // stays a string until it is formatted below.
                        outMCList.Data.ForEach(list =>
                            {
                                mcListCollection.Add(new MCListOutput() { Name = list.Name, Id = list.Id, DateCreated = list.Date_created });
                            });
                    }
                    else error = "No Data Found/Have Permisson";
                }
                else error = "No Data Found";

                #region StringWriter Json Format
                using (StringWriter sw = new StringWriter())
                {
                    using (JsonTextWriter writer = new JsonTextWriter(sw))
                    {
                        // Create the Returned JSON File Contains Tasks and Error
                        writer.WriteStartObject();
                        // Data and Error sit in two separate objects inside the Tasks array, so
                        // Error is found in the second element, not next to Data.
                        writer.WritePropertyName("Tasks");
                        writer.WriteStartArray();
                        writer.WriteStartObject();
                        writer.WritePropertyName("Data");
                        writer.WriteStartArray();
                        foreach (var t in mcListCollection)
                        {
                            writer.WriteStartObject();
                            writer.WritePropertyName("Id"); writer.WriteValue(t.Id);
                            writer.WritePropertyName("Name"); writer.WriteValue(t.Name);
                            // Convert.ToDateTime parses with the current culture and turns a null
                            // string into DateTime.MinValue; ToShortDateString then prints only
                            // the date part in the current culture's short pattern.
                            writer.WritePropertyName("DateCreated"); writer.WriteValue(Convert.ToDateTime(t.DateCreated).Date.ToShortDateString());
                            writer.WriteEndObject();
                        }
                        writer.WriteEndArray();
                        writer.WriteEndObject();
                        writer.WriteStartObject();
                        writer.WritePropertyName("Error"); writer.WriteValue(error);
                        writer.WriteEndObject();
                        writer.WriteEndArray();
                        writer.WriteEndObject();

                        returnedTasks = sw.ToString();
                    }
                }
                #endregion
            }
            #endregion
            #region Catch the Exception
            catch (Exception Ex)
            {
                // Mirrors the success layout so consumers parse a single format; this includes the
                // messages thrown by GetApiKey.
                using (StringWriter sw = new StringWriter())
                {
                    using (JsonTextWriter writer = new JsonTextWriter(sw))
                    {
                        // Create the Returned JSON File Contains Tasks and Error
                        writer.WriteStartObject();
                        writer.WritePropertyName("Tasks");
                        writer.WriteStartArray();
                        writer.WriteStartObject();
                        writer.WritePropertyName("Data");
                        writer.WriteStartArray();
                        writer.WriteEndArray();
                        writer.WriteEndObject();
                        writer.WriteStartObject();
                        writer.WritePropertyName("Error");
                        writer.WriteValue(Ex.Message);
                        writer.WriteEndObject();
                        writer.WriteEndArray();
                        writer.WriteEndObject();
                        returnedTasks = sw.ToString();
                    }
                }
                return returnedTasks;
            }
            #endregion
            return returnedTasks;
        }

       
        /// <summary>
        /// Queries connectionconfiguration rows whose category is "2" or "3" (an OR filter) and
        /// returns the connectionconfigurationname of a category "3" row, lower-cased, as the API
        /// key. A null result or no rows throws "Service Configuration Not Found", and the method
        /// never returns an empty key: it either returns from the loop or throws.
        /// </summary>
        private string GetApiKey(IOrganizationService serviceProxy)
        {

            var apiKeyCondition = new ConditionExpression
                {
                    Operator = ConditionOperator.Equal,
                   
                    AttributeName = "category"
                };
            // Category is compared as a string both here and in the loop below, where
            // GetAttributeValue<string> reads it.
            apiKeyCondition.Values.Add("3");

            var query = new QueryExpression("connectionconfiguration");
            {
                var keyNameCondition = new ConditionExpression();
                keyNameCondition.Operator = ConditionOperator.Equal;
                keyNameCondition.AttributeName = "category";
                keyNameCondition.Values.Add("2");

                var filterExpression = new FilterExpression();
                filterExpression.FilterOperator = LogicalOperator.Or;
                filterExpression.Conditions.Add(apiKeyCondition);
                filterExpression.Conditions.Add(keyNameCondition);

                query.ColumnSet = new ColumnSet(new string[] { "category", "connectionconfigurationname" });
                query.Criteria = filterExpression;
            }

            var entities = serviceProxy.RetrieveMultiple(query);

            if (entities == null)
            {
                throw new Exception("Service Configuration Not Found");
            }

            if (entities.Entities.Count == 0)
            {
                throw new Exception("Service Configuration Not Found");
            }

            var keyName = string.Empty;
            var keyValue = string.Empty;

            foreach (var entity in entities.Entities)
            {

                // Rows lacking either attribute are skipped; if several category "3" rows exist,
                // the first one in the returned order wins.
                if (entity.Attributes.ContainsKey("connectionconfigurationname") && entity.Attributes.ContainsKey("category"))
                {
                    if (entity.GetAttributeValue<string>("category") == "2")
                        keyName = entity.GetAttributeValue<string>("connectionconfigurationname").ToString();
                
                    if (entity.GetAttributeValue<string>("category") == "3")
                        return entity.GetAttributeValue<string>("connectionconfigurationname").ToString().ToLower();
                }
            }

            // Reached only when no category "3" row was found, so one of the two exceptions is
            // always thrown here.
            if (string.IsNullOrWhiteSpace(keyName) || string.IsNullOrWhiteSpace(keyValue))
            {
                throw new Exception("Service key Not Registered Correctly");
            }
            throw new Exception("Service Configuration Not Found");
        }
       
        /// <summary>
        /// The API key and "root_lists" go straight to the PowerMailChimp client; a null result is
        /// handled by the caller's Data checks.
        /// </summary>
        private MCList RetrieveMCList(string apiKey)
        {
            TelriNia.PowerMailChimp.PowerMailChimp mailChimp = new TelriNia.PowerMailChimp.PowerMailChimp(apiKey, "root_lists");
            return mailChimp.Lists();
        }
        /// <summary>
        /// Reads new_formextensionmcfilter for the user running the plugin (context.UserId) and
        /// keeps the lists whose lower-cased name contains at least one filter term. An empty or
        /// whitespace filter returns the original object unchanged, so no filter means every list
        /// is visible.
        /// </summary>
        private MCList SetListPermission(MCList OriginObj, IServiceProvider serviceProvider, IOrganizationService serviceProxy)
        {
            MCList restrictedMCListView = new MCList();
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
           
            Entity user = serviceProxy.Retrieve("systemuser", context.UserId, new ColumnSet(new string[] { "new_formextensionmcfilter" }));
            var userFilter = user.GetAttributeValue<string>("new_formextensionmcfilter");

            if (string.IsNullOrWhiteSpace(userFilter))
            {
                return OriginObj;
            }
            // Matched in lower case, like the list names.
            string savedSearch = userFilter.ToLower();
            // Terms are split on "&&" with or without surrounding spaces, and empty pieces are
            // dropped, so "news && Sales*" becomes "news" and "sales*". Each term widens the
            // result as a union rather than narrowing it.
            string[] searchquery = savedSearch.Split(new string[] { "&&", " && " }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var Search in searchquery)
            {
                // Every asterisk is removed and the rest is matched as a plain substring, so
                // "sales*" and "*sales" both keep any list whose name contains "sales".
                if(Search.Contains("*"))
                {
                    // The first term processed creates Data, and later terms append their matches
                    // to it.
                    if (restrictedMCListView.Data == null)
                        restrictedMCListView.Data = OriginObj.Data.Where(m => m.Name.ToLower().Contains(Search.Replace("*", ""))).ToList();
                    else
                    {
                        var PermissionData = OriginObj.Data.Where(m => m.Name.ToLower().Contains(Search.Replace("*", ""))).ToList();
                        foreach (var item in PermissionData)
                        {
                            restrictedMCListView.Data.Add(item);
                        }
                    }
                }
                else
                {
                    if (restrictedMCListView.Data == null)
                        restrictedMCListView.Data = OriginObj.Data.Where(m => m.Name.ToLower().Contains(Search)).ToList();
                    else
                    {
                        var PermissionData = OriginObj.Data.Where(m => m.Name.ToLower().Contains(Search)).ToList();
                        foreach (var item in PermissionData)
                        {
                            restrictedMCListView.Data.Add(item);
                        }
                    }
                }
               
            }
            // A list matched by several terms was added once per term; Distinct drops repeats of
            // the same object.
            restrictedMCListView.Data = restrictedMCListView.Data.Distinct().ToList();
            return restrictedMCListView;
        }
        #region Class that used to set the returned jason tasks
        /// <summary>
        /// Flat holder for the three values written to the JSON; all are strings, including
        /// DateCreated, which is parsed only when written.
        /// </summary>
        private class MCListOutput
        {
            private string _id;
            public string Id
            {
                get { return _id; }
                set { _id = value; }
            }
            private string _name;
            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }
            private string _datecreated;
            public string DateCreated
            {
                get { return _datecreated; }
                set { _datecreated = value; }
            }
        }
        #endregion
    }
}
