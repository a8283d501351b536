/*
 * Fetches the organization's MailChimp lists through a service channel, narrows them with the
 * calling user's visibility filter, and returns them as JSON text. Execute drives the flow: it
 * sends an organization token to the remote service, passes any returned lists to
 * GetListsByUserName, then copies what remains and writes it together with an error field. The
 * normal path and the exception path produce the same shape,
 * {"Output":[{"Lists":[...]},{"error":"..."}]}, so a caller can always read both parts.
 * GetStringErrorResponse builds the exception version, which has no lists.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    public class MailChimpListOriginal : POExtension
    {
        /// <summary>
        /// Returns JSON text rather than throwing, because any exception inside the try is turned
        /// into the error shape. strError stays empty when lists are found, so the error property
        /// is then written as an empty string.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            #region Variable declaration
            string strOutput = string.Empty;
            string strError = string.Empty;

            var returnedLists = new List<List>();
            #endregion Variable declaration

            try
            {
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // The token is built from the executing plugin context's organization id and name
                // and sent as a string to identify the organization to the service.
                var orgToken = new OrgToken(context.OrganizationId, context.OrganizationName);

                using (ChannelFactory<IPMCService> channelFactory = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service)))
                {
                    var channel = channelFactory.CreateChannel();
                    var results = channel.RetrieveMailChimpLists(orgToken.ToTokenString());
                    ((IClientChannel)channel).Close();
                    if (results.Success)
                    {
                        var foundLists = results.Data;

                        if (foundLists != null && foundLists.Lists.Count > 0)
                        {
                            // Filtering runs only when the service returned at least one list. If
                            // nothing survives the filter, this is reported as an error next to an
                            // empty Lists array.
                            var filteredList = GetListsByUserName(foundLists, serviceProvider, service);
                            if (filteredList != null && filteredList.Lists != null && filteredList.Lists.Count > 0)
                            {
                                foreach (var list in filteredList.Lists)
                                {
                                    // Only Id, Name and CreatedOn are copied into fresh objects,
                                    // so the output carries no other list fields.
                                    returnedLists.Add(new List()
                                    { Id = list.Id, Name = list.Name, CreatedOn = list.CreatedOn });
                                }
                            }
                            else
                            {
                                strError = "unable to retrieve lists from configured account";
                            }
                        }
                        else
                        {
                            strError = "there are no lists configured on the account";
                        }
                    }
                    else
                    {
                        strError = results.Message;
                    }
                }

                using (StringWriter sw = new StringWriter())
                {
                    using (JsonTextWriter output = new JsonTextWriter(sw))
                    {
                        output.WriteStartObject();
                        output.WritePropertyName("Output");
                        output.WriteStartArray();
                        output.WriteStartObject();
                        output.WritePropertyName("Lists");
                        output.WriteStartArray();
                        foreach (var list in returnedLists)
                        {
                            output.WriteStartObject();
                            output.WritePropertyName("Id");
                            output.WriteValue(list.Id);
                            output.WritePropertyName("Name");
                            output.WriteValue(list.Name);
                            output.WritePropertyName("CreatedOn");
                            // CreatedOn is reduced to its date part and formatted with the current
                            // culture's short date pattern, so the text depends on the culture the
                            // code runs under.
                            output.WriteValue(Convert.ToDateTime(list.CreatedOn).Date.ToShortDateString());

                            output.WriteEndObject();
                        }

                        output.WriteEndArray();
                        output.WriteEndObject();

                        // The error object is written as the second element of the Output array,
                        // after the Lists object, even when strError is empty.
                        output.WriteStartObject();
                        output.WritePropertyName("error");
                        output.WriteValue(strError);
                        output.WriteEndObject();

                        output.WriteEndArray();

                        output.WriteEndObject();
                    }

                    strOutput = sw.ToString();
                }

                return strOutput;
            }
            catch (Exception ex)
            {
                // Reached only on failure, because the successful path has already returned at the
                // end of the try block.
                strOutput = GetStringErrorResponse(ex.Message);
            }

            return strOutput;
        }

        /// <summary>
        /// Returns the input unchanged when the user's cit_reportingvisibilityfilter is empty or
        /// whitespace, and otherwise builds the union of the lists matched by each filter entry.
        /// Example: the filter "sales;!test" over "Sales Q1", "Test Sales" and "Other" picks "Sales
        /// Q1" and "Test Sales" for "sales", then "Sales Q1" and "Other" for "!test", giving all
        /// three once duplicates are removed.
        /// </summary>
        private ListOfLists GetListsByUserName(ListOfLists lists, IServiceProvider serviceProvider, IOrganizationService service)
        {
            var returnListOfLists = new ListOfLists();
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var userEntity = service.Retrieve("systemuser", context.UserId, new ColumnSet("cit_reportingvisibilityfilter"));
            var visibilityFilter = userEntity.GetAttributeValue<string>("cit_reportingvisibilityfilter");
            if (string.IsNullOrWhiteSpace(visibilityFilter))
            {
                return lists;
            }

            // Semicolons and commas both separate entries and empty pieces are dropped. Entries
            // are not trimmed, so a space after a separator becomes part of the text matched.
            var splitValues = visibilityFilter.Split(new string[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < splitValues.Length; i++)
            {
                // Both the entry and each list name are lower-cased, so matching is
                // case-insensitive substring matching.
                var filterEntry = splitValues[i].ToLower();
                // An entry starting with "!" has the "!" removed, and lists whose lower-cased name
                // does not contain the rest are added.
                if (filterEntry.Contains("!"))
                {
                    var excludedName = filterEntry.Replace("!", "");
                    // The first entry to find matches assigns a new list, and later entries append
                    // to it, so results from separate entries accumulate rather than intersect.
                    if (returnListOfLists.Lists != null && returnListOfLists.Lists.Count > 0)
                    {
                        var filteredLists = lists.Lists.Where(x => !x.Name.ToLower().Contains(excludedName)).ToList();
                        foreach (var list in filteredLists)
                        {
                            returnListOfLists.Lists.Add(list);
                        }
                    }
                    else
                    {
                        returnListOfLists.Lists = lists.Lists.Where(x => !x.Name.ToLower().Contains(excludedName)).ToList();
                    }
                }
                else
                {
                    if (returnListOfLists.Lists != null && returnListOfLists.Lists.Count > 0)
                    {
                        var filteredLists = lists.Lists.Where(x => x.Name.ToLower().Contains(filterEntry)).ToList();
                        foreach (var list in filteredLists)
                        {
                            returnListOfLists.Lists.Add(list);
                        }
                    }
                    else
                    {
                        returnListOfLists.Lists = lists.Lists.Where(x => x.Name.ToLower().Contains(filterEntry)).ToList();
                    }
                }
            }

            // A list object picked by several entries appears only once after this step.
            returnListOfLists.Lists = returnListOfLists.Lists.Distinct().ToList();
            return returnListOfLists;
        }

        /// <summary>
        /// Builds the same JSON shape as Execute, with an empty Lists array and the given message
        /// as the error.
        /// </summary>
        private string GetStringErrorResponse(string message)
        {
            string sOutput = string.Empty;
            using (StringWriter sw = new StringWriter())
            {
                using (JsonTextWriter output = new JsonTextWriter(sw))
                {
                    output.WriteStartObject();
                    output.WritePropertyName("Output");
                    output.WriteStartArray();
                    output.WriteStartObject();
                    output.WritePropertyName("Lists");
                    output.WriteStartArray();
                    output.WriteEndArray();

                    output.WriteEndObject();

                    output.WriteStartObject();
                    output.WritePropertyName("error");
                    output.WriteValue(message);
                    output.WriteEndObject();

                    output.WriteEndArray();

                    output.WriteEndObject();
                }

                sOutput = sw.ToString();
            }

            return sOutput;
        }

        private class ListDetails
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string DateCreated { get; set; }
        }
    }
}
