/*
 * Builds a JSON summary of merge tags for one Mailchimp list. It parses pipe-delimited key=value
 * parameters, fetches the list's merge fields from a remote service over a WCF channel, and reads
 * the pmc_mergetag records stored for the same list ID. Those records are then split by whether
 * their table matches the requested entity. Empty parameters or a failed remote fetch return plain
 * text instead of JSON, while exceptions from the outer block come back as JSON with HasError set.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.MergeTags
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.Xrm.Common;
    using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;
    using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
    using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.ServiceModel;

    public class GetMergeTags : POExtension
    {
        public GetMergeTags() { }// Added this for JSON methods

        /// <summary>
        /// Either returns a bare message string or a serialized POPMCMergeTags. Callers must tell
        /// these apart by content, since both are plain strings.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            var newMT = new POPMCMergeTags(); // Need this because we use it at multiple steps

            try
            {
                string selectedEntity;

                if (string.IsNullOrWhiteSpace(strParams))
                    return "The extension has received invalid parameters.";

                // Both services come from the plugin's service provider, so this only works inside
                // a plugin execution pipeline.
                IPluginExecutionContext pluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                tracingService.Trace("Setup step");
                // The organization ID and name form the token sent with each remote call.
                var token = new OrgToken(pluginExecutionContext.OrganizationId, pluginExecutionContext.OrganizationName);

                // For example, "entityids=2|mailchimplistid=abc" gives {entityids:"2",
                // mailchimplistid:"abc"} and selects "contact". A segment without '=' or a
                // repeated key throws here, and the outer catch turns that into HasError JSON.
                var requestParams = strParams.Split('|').Select(x => x.Split('=')).ToDictionary(x => x[0], y => y[1]);
                // Set the selectedentity
                var entityCode = Convert.ToInt32(requestParams[@"entityids"]);
                // The codes are LoadHeader's: 1 account, 2 contact, 4 lead; any other number falls
                // through to "lead". A non-numeric "entityids" throws before this line.
                selectedEntity = entityCode.Equals(1) ? "account" : entityCode.Equals(2) ? "contact" : "lead";

                //Get the selected mailchimp List ID
                var selectedMailChimpListID = requestParams[@"mailchimplistid"];

                //Get the Mailchimp List Merge tags first
                Result<ListOfMergeFields> result = new Result<ListOfMergeFields>();
                // Declared outside the inner try so the catch and finally blocks can close or
                // abort the channel.
                ICommunicationObject channel = null;
                IPMCService proxy = null;
                try
                {
                    // The service URL is read through the organization service before the channel
                    // factory is built.
                    var cf = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                    //  add a tracingService for debugging use
                    tracingService.Trace("Step 1: Function Started, adding proxy");

                    proxy = cf.CreateChannel();
                    channel = ((ICommunicationObject)proxy);

                    // The remote result replaces the empty placeholder; on a thrown exception the
                    // placeholder is kept and marked failed below.
                    result = proxy.RetrieveMailChimpListMergeFields(selectedMailChimpListID, token.ToTokenString());

                    // Closing on success leaves the state Closed, so the finally block skips
                    // Abort.
                    channel.Close();
                }
                catch (CommunicationException ex)
                {
                    channel?.Abort();
                    // This throw is still inside the outer try, so it ends up as HasError JSON
                    // with this message as ErrorDetail.
                    throw new InvalidPluginExecutionException("An unknown email error has occurred.", ex);
                }
                catch (TimeoutException ex)
                {
                    channel?.Close();
                    throw new InvalidPluginExecutionException("An unknown email error has occurred.", ex);
                }
                catch (Exception e)
                {
                    // General failures are not rethrown; marking the result unsuccessful routes
                    // execution to the branch that returns result.Message as plain text.
                    result.Success = false;
                    string errorMessage = string.Empty;
                    // The match is case-insensitive over the full exception text, including its
                    // stack trace.
                    if (e.ToString().ToLower().Contains("something went wrong"))
                        errorMessage = "An unknown email error has occurred.";
                    else
                        errorMessage = e.ToString();
                    result.Message = "Unable to find Mailchimp Custom Fields:" + errorMessage;
                    channel?.Close();
                }
                finally
                {
                    // Any channel not cleanly closed on the paths above, for example one left
                    // Faulted, is aborted here.
                    if (channel != null && channel.State != CommunicationState.Closed)
                        channel.Abort();
                }

                // From here, success builds the JSON, failure returns the stored message, and a
                // null result returns a fixed string.
                tracingService.Trace("Step 1 complete");
                //We can move on!!  
                if (result != null && result.Success)
                {
                    tracingService.Trace("Step 2");

                    // If the service reports success with null Data, reading MergeFields below
                    // throws and the outer catch records it.
                    var mailchimpMergeTagListOfMergeFields = result.Data;

                    //Now we need Merge tags already setup in CRM.
                    var crmMergeTags = RetrieveRelatedMergeTags(selectedMailChimpListID, service, tracingService);

                    // Table names are lowercased and trimmed, so a stored "Contact " still matches
                    // "contact". The two filters partition the records with no overlap.
                    var selectedEntityMergeTags = crmMergeTags.Where(x => x.EntityName.ToLower().Trim().Equals(selectedEntity)).ToList();
                    var outOfContextMergeTags = crmMergeTags.Where(x => !x.EntityName.ToLower().Trim().Equals(selectedEntity)).ToList();

                    newMT.SelectedEntityMergeTags = selectedEntityMergeTags;
                    // Only a count of records for other tables is returned, not the records
                    // themselves.
                    newMT.NotCrmMergeTagCount = outOfContextMergeTags.Count();
                    newMT.AllCrmMergeTags = crmMergeTags;
                    newMT.AllMailChimpMergeTags = mailchimpMergeTagListOfMergeFields.MergeFields;

                    newMT.HasError = false;
                }
                else if (result != null && !result.Success)
                {
                    tracingService.Trace("Step 3- Failed Retrieve Final Failure");
                    // Returned as plain text, not JSON.
                    return result.Message;

                }
                else
                {
                    tracingService.Trace("Step 3");
                    return "Something Went Very Bad";
                }
            }
            catch (Exception ex)
            {
                // Lists left unset here serialize as null alongside the error detail.
                newMT.HasError = true;
                newMT.ErrorDetail = ex.Message;
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(newMT);
        }

        /// <summary>
        /// Loads every pmc_mergetag record whose pmc_mailchimplistid equals the given ID, from a
        /// single RetrieveMultiple call. Each record becomes a POPMCMergeTag.
        /// </summary>
        private List<POPMCMergeTag> RetrieveRelatedMergeTags(string mailChimpListID, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace("Function Started");

            var listIDCondition = new ConditionExpression
            {
                AttributeName = "pmc_mailchimplistid",
                Operator = ConditionOperator.Equal
            };
            listIDCondition.Values.Add(mailChimpListID);
            var filter = new FilterExpression { FilterOperator = LogicalOperator.And };
            filter.Conditions.Add(listIDCondition);

            var query = new QueryExpression
            {
                EntityName = "pmc_mergetag",
                Criteria = filter,
                ColumnSet = new ColumnSet(new string[]
                {
                    "pmc_crmtable",
                    "pmc_mergetag",
                    "pmc_crmfield",
                    "pmc_mailchimplistid",
                    "pmc_schemaname"
                }),
            };

            EntityCollection relatedMergeEntities = service.RetrieveMultiple(query);
            List<POPMCMergeTag> crmMergeTags = new List<POPMCMergeTag>();
            foreach (var item in relatedMergeEntities.Entities)
            {
                // Absent attributes become empty strings, so the ToLower/Trim filtering in Execute
                // does not meet null for a missing table.
                crmMergeTags.Add(new POPMCMergeTag
                {
                    GUID = item.Id,
                    EntityName = item.Attributes.ContainsKey("pmc_crmtable") ? item.GetAttributeValue<string>("pmc_crmtable") : string.Empty,
                    FieldName = item.Attributes.ContainsKey("pmc_crmfield") ? item.GetAttributeValue<string>("pmc_crmfield") : string.Empty,
                    MailChimpListID = item.Attributes.ContainsKey("pmc_mailchimplistid") ? item.GetAttributeValue<string>("pmc_mailchimplistid") : string.Empty,
                    MergeTag = item.Attributes.ContainsKey("pmc_mergetag") ? item.GetAttributeValue<string>("pmc_mergetag") : string.Empty,
                    SchemaName = item.Attributes.ContainsKey("pmc_schemaname") ? item.GetAttributeValue<string>("pmc_schemaname") : string.Empty
                });
            }
            tracingService.Trace("Function Complete");

            return crmMergeTags;
        }


        /// <summary>
        /// Shape of the JSON response built by Execute. HasError and ErrorDetail report failures
        /// caught by its outer catch.
        /// </summary>
        internal class POPMCMergeTags
        {
            public List<MergeField> AllMailChimpMergeTags { get; set; }
            public List<POPMCMergeTag> AllCrmMergeTags { get; set; }
            public List<POPMCMergeTag> SelectedEntityMergeTags { get; set; }
            /// <summary>
            /// Number of stored tags for the list whose table differs from the selected entity.
            /// </summary>
            public int NotCrmMergeTagCount { get; set; }
            /// <summary>
            /// With the default serializer settings used in Execute, the value is still written
            /// even when false.
            /// </summary>
            [DefaultValue(false)]
            public bool HasError { get; set; }
            public string ErrorDetail { get; set; }
        }

        /// <summary>
        /// One pmc_mergetag record. GUID is the record ID and the remaining fields copy its string
        /// attributes.
        /// </summary>
        internal class POPMCMergeTag
        {
            public Guid GUID { get; set; }
            public string EntityName { get; set; }
            public string MergeTag { get; set; }
            public string FieldName { get; set; }
            public string SchemaName { get; set; }
            public string MailChimpListID { get; set; }
        }

    }
}
