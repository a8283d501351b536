/*
 * Starts a sync of one marketing list through a remote WCF service. A non-full request is refused
 * while an earlier sync for the list is unfinished, or when one was logged inside the configured
 * interval. Execute parses the pipe-separated parameters and calls ValidateSyncRequest only when
 * isFullSync is false. It then calls InitiateSync when the request is full or the check passes.
 * ValidateSyncRequest reads the list's activity logs through RetrieveActivityLogs, once for
 * unfinished logs and once for all of them. Failures inside the try blocks come back to the caller
 * as message strings rather than exceptions.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    /// <summary>
    /// Plugin extension reached through the POExtension Execute entry point with a string of
    /// parameters; it keeps no fields between calls.
    /// </summary>
    public class SyncMarketingList : POExtension
    {
        public SyncMarketingList() : base() { }

        /// <summary>
        /// Expects strParams as key=value pairs joined by '|', with the keys marketingListGuid and
        /// isFullSync, for example marketingListGuid=&lt;guid&gt;|isFullSync=false. It returns a
        /// refusal message from validation, the Message of the service result, or an error text
        /// beginning with Execution error.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            dynamic res = default;
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            tracingService.Trace("########### Revision 10 ##########");

            try
            {
                // The plugin context supplies the organization id and name that make up the token
                // sent along with the sync call.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                string organizationToken = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();
                if (string.IsNullOrWhiteSpace(strParams))
                {
                    tracingService.Trace("plugin execution failed because of either missing parameter passing");
                    throw new POExtensionException(Helper.ThrowException.INPUT_PARAMETERS);
                }

                // A pair without '=' makes s[1] throw, and a repeated key makes ToDictionary
                // throw. Text after a second '=' in a pair is dropped. All of these end in the
                // catch below.
                Dictionary<string, string> parameters = strParams.Split('|').Select(item => item.Split('=')).ToDictionary(s => s[0], s => s[1]);
                string marketingListGuid = parameters["marketingListGuid"];
                // bool.Parse accepts only true or false in any letter case, so values such as 1 or
                // yes throw FormatException.
                bool isFullSync = bool.Parse(parameters["isFullSync"]);
                tracingService.Trace(string.Format("Params fetched: MarketingListGuid:{0} and IsFullSync:{1}", marketingListGuid, isFullSync));
                // An empty or malformed GUID string throws FormatException here and ends in the
                // catch below.
                Guid marketingListId = new Guid(marketingListGuid);
                if (!string.IsNullOrEmpty(marketingListGuid))
                {
                    // Only non-full requests are checked, and isFullSync is passed on as false, so
                    // ValidateSyncRequest runs both its unfinished-log check and its recent-log
                    // check.
                    if (!isFullSync)
                    {
                        tracingService.Trace("Sync is not full so checking the valid time interval of sync");
                        var syncConfigurationString = ValidateSyncRequest(service, marketingListId, isFullSync, tracingService);
                        tracingService.Trace("sync configuration for the org" + syncConfigurationString);
                        if (!string.IsNullOrWhiteSpace(syncConfigurationString))
                            return syncConfigurationString;
                    }
                    tracingService.Trace("Entered into the sync operation to initiate processing of allowed records");
                    // res stays null unless this line runs; it holds the Result<string> from the
                    // service, whose Message is returned at the end.
                    res = InitiateSync(marketingListId, organizationToken, service, tracingService);
                }
            }
            catch (Exception exe)
            {
                // Errors, including the InvalidPluginExecutionException raised by InitiateSync on
                // connection or timeout faults, become a message string here; the full exception
                // goes only to the trace.
                tracingService.Trace("exception at top-level " + exe.ToString());
                return "Execution error. Please contact support with below error details: " + exe.Message;
            }
            return res.Message;
        }

        /// <summary>
        /// Returns an empty string when the sync may go ahead, and a refusal or error message
        /// otherwise. With validateForFullTriggerSync false, it refuses on any unfinished log for
        /// the list, then compares the newest log's createdon against the configured interval.
        /// </summary>
        private string ValidateSyncRequest(IOrganizationService service, Guid marketingListId, bool validateForFullTriggerSync, ITracingService tracingService)
        {
            tracingService.Trace("entered into configuration validation logic");
            try
            {
                // With the flag false this query keeps only logs whose actualend is null, which
                // are syncs that have not finished.
                EntityCollection ecForNotFinalizeRecords = RetrieveActivityLogs(marketingListId, validateForFullTriggerSync, service, tracingService);
                if (ecForNotFinalizeRecords.Entities != null && ecForNotFinalizeRecords.Entities.Count > 0)
                {
                    tracingService.Trace("Existing sync activity log is not finalized so denying the request to trigger sync with the count " + ecForNotFinalizeRecords.Entities.Count);
                    return "Existing sync initiated is not finalized so denying the request to trigger sync for the list. Please wait for fews minutes and try again After sometime.";
                }
                if (!validateForFullTriggerSync)
                {
                    tracingService.Trace("sync activity log query for the original member sync - validateForFullTriggerSync flag is false");
                    EntityCollection ecForFinalizedRecords = RetrieveActivityLogs(marketingListId, !validateForFullTriggerSync, service, tracingService);
                    // Goes on only when the list has at least one log and the first one carries a
                    // createdon value; a list with no logs at all passes.
                    if (ecForFinalizedRecords.Entities.Count > 0 && ecForFinalizedRecords.Entities[0].Attributes.Contains("createdon") && ecForFinalizedRecords[0].Attributes["createdon"] != null)
                    {
                        // A non-empty string from GetFullSyncInterval is handed back as the
                        // refusal text, so the interval in minutes is used only when that string
                        // is empty.
                        var syncConfigurationString = CommonMethods.GetFullSyncInterval(service, out int fullSyncIntervalMinutes);
                        if (!string.IsNullOrWhiteSpace(syncConfigurationString))
                        {
                            return syncConfigurationString;
                        }
                        else
                        {
                            tracingService.Trace("Getting the full sync interval from config variable" + fullSyncIntervalMinutes);
                            // Subtracts the interval from the current UTC time; for example, with
                            // 60 minutes at 12:00 the cutoff is 11:00.
                            DateTime currentUTCDateTime = DateTime.UtcNow.AddMinutes(-fullSyncIntervalMinutes);
                            tracingService.Trace("sync full time interval(UTC)" + currentUTCDateTime);
                            // Uses the last entity in the result, the latest, as the logs come
                            // oldest first, and parses createdon through its string form, so the
                            // result depends on the current culture and time kind.
                            DateTime lastSyncTime = DateTime.Parse(ecForFinalizedRecords[ecForFinalizedRecords.Entities.Count - 1].Attributes["createdon"].ToString());
                            tracingService.Trace("The last person initiated the sync operation for the org so fetching the time" + lastSyncTime);
                            // Refuses when the newest log is at or after the cutoff. With a cutoff
                            // of 11:00, a log from 11:30 gives CompareTo <= 0 and is refused,
                            // while one from 10:45 lets the method fall through to the empty
                            // result.
                            if (currentUTCDateTime.CompareTo(lastSyncTime) <= 0)
                            {
                                return "Requested to initiate a FULL sync of the list and recently another FULL sync has been completed within the time interval.";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the queries or the parsing becomes a non-empty message, which
                // Execute returns instead of running the sync.
                return "Exception occured while validating the sync operation request" + ex.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Calls the remote SyncMarketingList operation over a WCF channel built from the
        /// configured URL and returns its result. Connection and timeout faults are rethrown as
        /// InvalidPluginExecutionException, and other failures come back as a result with Success
        /// false and a message.
        /// </summary>
        private Result<string> InitiateSync(Guid marketingListGUID, string organizationToken, IOrganizationService service, ITracingService tracingService)
        {
            // Starts as a failed result, so the general catch below only has to fill in the
            // message.
            Result<string> result = new Result<string>()
            {
                Success = false
            };
            ICommunicationObject channel = null;
            IPMCService proxy = null;
            try
            {
                ChannelFactory<IPMCService> channelFactory = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                tracingService.Trace("Initiate the WCF channel for sync processing");
                proxy = channelFactory.CreateChannel();
                // The proxy is cast to ICommunicationObject so the same channel can be closed,
                // aborted or checked for state in the handlers below.
                channel = (ICommunicationObject)proxy;
                result = proxy.SyncMarketingList(marketingListGUID, organizationToken);
                channel.Close();
            }
            catch (CommunicationException e)
            {
                // A communication fault can leave the channel faulted, so it is aborted here
                // rather than closed.
                channel?.Abort();
                throw new InvalidPluginExecutionException("An error occured while connecting end point. Please try again after sometime.", e);
            }
            catch (TimeoutException e)
            {
                channel?.Close();
                throw new InvalidPluginExecutionException("Timeout error occured while connecting the end point. Please try again after sometime.", e);
            }
            catch (Exception ex)
            {
                result.Success = false;
                string errorDetail = string.Empty;
                // The check is case-insensitive because of ToLower. It looks at the whole
                // exception string, including inner exceptions and the stack, so any mention of
                // timeout gets the short retry message.
                if (ex.ToString().ToLower().Contains("timeout"))
                    errorDetail = "Topaz didn't respond with in stipulated time. Please try again after sometime.";
                else
                    errorDetail = ex.ToString();
                result.Message = "Unable to process the sync operation: " + errorDetail;
                channel?.Close();
            }
            finally
            {
                // Covers the paths where Close was not reached or did not finish, such as a
                // faulted channel, so a channel left open is aborted.
                if (channel != null && channel.State != CommunicationState.Closed)
                {
                    channel.Abort();
                }
            }
            tracingService.Trace("Initial execution completed");
            return result;
        }

        /// <summary>
        /// Queries pmc_mailchimpactivitylog records joined to activityparty rows whose partyid is
        /// the marketing list, returning only the id and createdon columns.
        /// </summary>
        private EntityCollection RetrieveActivityLogs(Guid marketingListId, bool validateForFullTriggerSync, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace(string.Format("entered into query versus sync full trigger request bool value {0}", validateForFullTriggerSync));
            var activityQueryExpression = new QueryExpression("pmc_mailchimpactivitylog");
            activityQueryExpression.ColumnSet.AddColumns(new string[] { "pmc_mailchimpactivitylogid", "createdon" });
            // A new LinkEntity uses an inner join by default, so a log appears only if one of its
            // parties is the list, and once for each matching party row.
            var activityParty_LinkEntity = new LinkEntity();
            activityParty_LinkEntity.LinkFromEntityName = "pmc_mailchimpactivitylog";
            activityParty_LinkEntity.LinkFromAttributeName = "pmc_mailchimpactivitylogid";
            activityParty_LinkEntity.LinkToEntityName = "activityparty";
            activityParty_LinkEntity.LinkToAttributeName = "activityid";
            var processCompletionCondExp = new ConditionExpression()
            {
                Operator = ConditionOperator.Null,
                AttributeName = "actualend"
            };

            var activityPartiesCondExp = new ConditionExpression()
            {
                Operator = ConditionOperator.Equal,
                AttributeName = "partyid"
            };
            activityPartiesCondExp.Values.Add(marketingListId);
            var filterByMarketingListGuid = new FilterExpression
            {
                FilterOperator = LogicalOperator.And
            };
            filterByMarketingListGuid.Conditions.Add(activityPartiesCondExp);
            activityParty_LinkEntity.LinkCriteria = filterByMarketingListGuid;
            activityQueryExpression.LinkEntities.Add(activityParty_LinkEntity);

            // The actualend-is-null filter is applied only when the flag is false; otherwise every
            // log for the list is returned, oldest first.
            activityQueryExpression.AddOrder("createdon", OrderType.Ascending);
            if (!validateForFullTriggerSync)
            {
                var filterByProcessCompleted = new FilterExpression
                {
                    FilterOperator = LogicalOperator.And
                };
                filterByProcessCompleted.Conditions.Add(processCompletionCondExp);
                // This sets the query's whole Criteria; the list condition sits on the link and is
                // unaffected.
                activityQueryExpression.Criteria = filterByProcessCompleted;
            }
            var activityEntityCollection = service.RetrieveMultiple(activityQueryExpression);
            // The count is used only for the trace, and the collection is returned unchanged.
            var totalRecordsFetched = 0;
            if (activityEntityCollection != null && activityEntityCollection.Entities != null)
            {
                totalRecordsFetched = activityEntityCollection.Entities.Count;
            }
            tracingService.Trace("Query execution compeleted with count" + totalRecordsFetched);
            return activityEntityCollection;
        }
    }
}
