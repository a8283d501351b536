/*
 * Validates a MailChimp campaign's CRM lists and then sends the campaign, syncing the lists first
 * when there are segments to sync. Execute parses the pipe-delimited parameters and loads the
 * campaign's campaign lists. It filters their segments through a wait window based on
 * mc_currentclickts and asks the PMC server for the campaign checklist. When no blocking error
 * remains, it calls either the sync-and-send or the plain send operation. It then writes status
 * fields back to the mc_campaignextension record whose id is the campaign id. Each service call
 * opens its own WCF channel through CommonMethods and closes or aborts it before returning.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using POExtension = TelriNia.Xrm.Common.POExtension;
using Org.BouncyCastle.Crypto;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.SendBlast
{
    /// <summary>
    /// Holds no fields; all state passes through parameters and locals.
    /// </summary>
    public class VarifyListsAndSendBlast : POExtension
    {
        /// <summary>
        /// Reports most failures as returned text rather than exceptions: coded messages such as
        /// 1001, 1002 and 1990, the server's message, or exception text from the outer catch.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            var result = new Result<string>() { Success = true };

            // This check sits before the try, so this POExtensionException reaches the caller
            // instead of being turned into a returned string.
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("Please insert parameters (Campaign Id,Campaign Key & License Key");
            try
            {
                //Retrieve execution context (add "using System.Runtime.Serialization;" & "Microsoft.Xrm.Sdk;")
                IPluginExecutionContext context = (IPluginExecutionContext)
       serviceProvider.GetService(typeof(IPluginExecutionContext));
                ITracingService tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                tracing.Trace("1. Populate Parameters");
                // Parameters are "key=value" pairs separated by '|'; "Id=<guid>|campaignKey=abc"
                // gives the keys Id and campaignKey with campaignKey set to abc. A pair without
                // '=' throws on x[1], a repeated key throws in ToDictionary, and text after a
                // second '=' is dropped. The outer catch returns each of these as exception text.
                var parameters = strParams.Split('|')
                   .Select(x => x.Split('='))
                   .ToDictionary(x => x[0], x => x[1]);
                // Both "campaignKey" and "Id" must be present; a missing key raises
                // KeyNotFoundException, which the outer catch returns as text.
                var campaignKey = parameters["campaignKey"];
                if (string.IsNullOrWhiteSpace(campaignKey)) {
                    tracing.Trace("Missing campaignKey");
                    return "1001: Missing MailChimp Campaign Key.";
                }

                // This id is also used as the mc_campaignextension record id by the status updates
                // below; a malformed GUID throws FormatException, returned as text.
                var campaignId = new Guid(parameters["Id"]);

                // The license key sent to the service is built from the execution context's
                // organization id and name, not read from strParams.
                var licenseKey = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();

                // A non-empty error string means the wait setting could not be obtained; it is
                // returned unchanged, before any list query or service call.
                var waitSettingError = CommonMethods.GetWaitForTaskMinutes(service, out int waitForTaskMinutes);
                if (!string.IsNullOrWhiteSpace(waitSettingError))
                {
                    return waitSettingError;
                }

                tracing.Trace(string.Format("5. Variables | CampaignId: {0}|CampaignKey: {1}|WaitFortask: {2}", campaignId.ToString(), campaignKey, waitForTaskMinutes));

                var campaignListsQuery = getCampaignList(campaignId, service, tracing);

                // Before returning 1002, the reason is stored in mc_currentclickerrormsg, so the
                // campaign extension record shows why nothing was sent.
                if (campaignListsQuery == null || campaignListsQuery.Entities == null || campaignListsQuery.Entities.Count == 0)
                {
                    tracing.Trace("getCampaignList returned 0.");
                    UpdateCurrentClick(campaignId, "getCampaignList returned 0.", service);
                    return "1002: The campaign contains 0 campaign lists.";
                }

                var campaignListIds = new List<Guid>();
                foreach (var item in campaignListsQuery.Entities)
                {
                    // GetAttributeValue<Guid> yields Guid.Empty for a list without mc_segment, and
                    // that value is still added.
                    campaignListIds.Add(item.GetAttributeValue<Guid>("mc_segment"));
                }

                if (campaignListIds.Count == 0)
                {
                    tracing.Trace("Missing Mail Chimp List Ids");
                    UpdateCurrentClick(campaignId, "1002: The campaign contains 0 campaign lists.", service);
                    return "1002: The campaign contains 0 campaign lists.";
                }
                tracing.Trace("2. Get List Ids");

                // get available selected segments & exc segments for a campaign
                var selectedSegments = CommonMethods.GetSegmentGuidsFromCrm(campaignListIds, service);
                var mcListIdsLinkedtoCL = new List<Guid>();
                // Segments returned by GetSegmentGuidsFromCrm skip the wait check and go straight
                // to the sync call; every other segment goes through CheckWaitCurrentClick.
                foreach (var item in campaignListIds.Where(segmentId => !selectedSegments.Contains(segmentId)).ToList())
                {
                    // Guid.Empty means the segment had a click inside the wait window, so it is
                    // left out; otherwise the returned id, either the click reference or the
                    // segment itself, is collected.
                    var mcListId = CheckWaitCurrentClick(item, waitForTaskMinutes, service);
                    if (!mcListId.Equals(Guid.Empty))
                    {
                        tracing.Trace("MCSegment Id: " + mcListId.ToString());
                        mcListIdsLinkedtoCL.Add(mcListId);
                    }
                }

                tracing.Trace("3. Retrieve campaign checklist");
                var campaignCheckListResult = retrieveCampaignCheckList(campaignKey, service, tracing, licenseKey);
                // isSync decides both which checklist errors block the send and which status
                // update runs at the end.
                var isSync = false;

                if (campaignCheckListResult != null && campaignCheckListResult.Success)
                {
                    tracing.Trace("4. Campaign check 1");
                    IEnumerable<string> campaignCheckList = null;
                    // Any segment to sync selects the sync path, where the "Select a Mail Chimp
                    // Account" error is ignored. For errors {that heading, "Subject missing"}, the
                    // sync path blocks only on the subject, and the plain path blocks on both.
                    if (mcListIdsLinkedtoCL.Count > 0 || selectedSegments.Count > 0)
                    {
                        tracing.Trace("5. Campaign check - sync");
                        isSync = true;
                        campaignCheckList = campaignCheckListResult.Data.CheckListItems.Where(checkListItem => checkListItem.Type == "error" && checkListItem.Heading != "Select a Mail Chimp Account").Select(checkListItem => checkListItem.Details);
                    }
                    else
                    {
                        isSync = false;
                        campaignCheckList = campaignCheckListResult.Data.CheckListItems.Where(checkListItem => checkListItem.Type == "error").Select(checkListItem => checkListItem.Details);
                    }

                    // Sending happens only when no blocking error remains; otherwise each error's
                    // details become one line of the returned message.
                    if (campaignCheckList != null && campaignCheckList.Count() == 0)
                    {
                        if (isSync)
                        {
                            // selectedSegments fills the mcExcludedListIds parameter, and
                            // updateExisting is always false from this caller.
                            result = syncAndSendCampaign(campaignKey, campaignId, mcListIdsLinkedtoCL, selectedSegments, false, licenseKey, tracing, service);
                        }
                        else
                        {
                            result = sendCampaign(campaignKey, licenseKey, service, tracing);
                        }

                    }
                    else
                    {
                        result.Success = false;
                        if (campaignCheckList != null)
                        {
                            result.Message = string.Join("\n",
                                                            string.Join("\n", campaignCheckList));
                        }
                        else
                        {
                            result.Message = "There are no items to send";
                        }
                    }
                }
                else
                {
                    result.Success = false;
                    // A checklist call that failed inside the helper carries its "Error: ..." text
                    // up as the return value.
                    result.Message = campaignCheckListResult.Message;
                }
                // A successful sync clears the failure flag and sets mc_currentclicksync. A
                // successful plain send clears the failure flag too. Both clear the
                // timestamp and error message, and a failed result leaves the record unchanged.
                if (result.Success && isSync)
                {
                    updateCurrentClick_Pass(campaignId, service);
                }
                else if (result.Success) {
                    ResetCurrentClick_Pass(campaignId, service);
                }

            }
            catch (System.Exception ex)
            {
                // Any exception text containing the DNS-failure phrase, matched without regard to
                // case, maps to code 1990. Any other exception is returned as its full ToString
                // text, including the InvalidPluginExecutionException thrown by the service
                // helpers.
                if (ex.ToString().ToLower().Contains("the remote name could not be resolved"))
                    return "1990: Please check your internet connection or contact your network administrator.";
                return ex.ToString();
            }
            return result.Message;
        }

        // send 1 campaign
        private Result<string> sendCampaign(string mailCampaignKey, string licensekey, IOrganizationService orgService, ITracingService orgTracingService)
        {
            // Success starts false so that the general catch yields a failed result carrying the
            // message it sets.
            var result = new Result<string>() { Success = false };
            ICommunicationObject channel = null;
            IPMCService service = null;
            try
            {
                var serviceUri = CommonMethods.GetMailChimpURL(orgService);

                ChannelFactory<IPMCService> factory = CommonMethods.GetChannelFactory(serviceUri);
                orgTracingService.Trace("6. Calling the PMC Server to Retrieve Campaign Checklist");
                service = factory.CreateChannel();
                // The channel is kept as ICommunicationObject so the handlers can Close or Abort
                // it; it stays null if creation fails, hence the null-conditional calls.
                channel = (ICommunicationObject)service;

                result = service.SendMailChimpCampaign(mailCampaignKey, licensekey);
                channel.Close();
            }
            catch (CommunicationException cex)
            {
                // A communication fault aborts the channel instead of closing it, then rethrows as
                // InvalidPluginExecutionException, which Execute's catch returns as text.
                channel?.Abort();
                throw new InvalidPluginExecutionException("Service Unavailable", cex);
            }
            catch (TimeoutException tex)
            {
                // A timeout tries a graceful Close before rethrowing; if Close throws or leaves
                // the channel open, the finally block aborts it.
                channel?.Close();
                throw new InvalidPluginExecutionException("Timeout/Transaction Failed", tex);
            }
            catch (Exception ex)
            {
                //handle exception
                result.Success = false;

                string _message = string.Empty;
                // Uses the same 1990 mapping as Execute; the error is returned inside the result
                // with an "Error: " prefix instead of being thrown.
                if (ex.ToString().ToLower().Contains("the remote name could not be resolved")){
                    _message = "1990: Please check your internet connection or contact your network administrator.";
                }
                else
                {
                    _message = ex.ToString();
                }

                result.Message = "Error: " + _message;
                
                channel?.Close();
            }
            finally
            {
                // Runs after success and after every handler, so any channel not in the Closed
                // state, including a faulted one, ends in Abort.
                if (channel != null && channel.State != CommunicationState.Closed)
                {
                    channel.Abort();
                }
            }
            orgTracingService.Trace("Ending send campaign");
            return result;
        }

        //send 1 campaign + sync
        private Result<string> syncAndSendCampaign(string mailCampaignKey, Guid campaignId, List<Guid> mcListIds, List<Guid> mcExcludedListIds, bool updateExisting, string licenseKey, ITracingService orgTracingService, IOrganizationService service)
        {
            var result = new Result<string>() { Success = false };
            ICommunicationObject channel = null;
            IPMCService PMCService = null;
            try
            {
                var serviceUri = CommonMethods.GetMailChimpURL(service);

                ChannelFactory<IPMCService> factory = CommonMethods.GetChannelFactory(serviceUri);
                orgTracingService.Trace("6. Calling PMC Server to Send the Campaign and Sync CRM List with MailChimp List");
                PMCService = factory.CreateChannel();
                channel = (ICommunicationObject)PMCService;

                // A single service call receives the campaign key, campaign id, collected segment
                // ids and selected segments; its Result replaces the initial failed one.
                result = PMCService.SyncAndSendCampaign(mailCampaignKey, campaignId, mcListIds, mcExcludedListIds, updateExisting, licenseKey);
                channel.Close();
            }
            catch (CommunicationException cex)
            {
                // Channel handling matches sendCampaign: abort and rethrow on communication
                // faults, close and rethrow on timeouts, and return "Error: " text for anything
                // else.
                channel?.Abort();
                throw new InvalidPluginExecutionException("Service Unavailable", cex);
            }
            catch (TimeoutException tex)
            {
                channel?.Close();
                throw new InvalidPluginExecutionException("Timeout/Transaction Failed", tex);
            }
            catch (Exception ex)
            {
                //handle exception
                result.Success = false;


                string _message = string.Empty;
                if (ex.ToString().ToLower().Contains("the remote name could not be resolved"))
                {
                    _message = "1990: Please check your internet connection or contact your network administrator.";
                }
                else
                {
                     _message = ex.ToString();
                }
                result.Message = "Error: " +_message;

                channel?.Close();
            }
            finally
            {
                if (channel != null && channel.State != CommunicationState.Closed)
                {
                    channel.Abort();
                }
            }
            orgTracingService.Trace("Ending sync and send campaign");
            return result;
        }

        // retrieve campaign checklistitems
        private Result<CampaignCheckList> retrieveCampaignCheckList(string mailCampaignKey, IOrganizationService orgService, ITracingService orgTracingService, string licensekey)
        {
            var result = new Result<CampaignCheckList>() { Success = false };
            ICommunicationObject channel = null;
            IPMCService service = null;

            try
            {
                var serviceUri = CommonMethods.GetMailChimpURL(orgService);

                ChannelFactory<IPMCService> factory = CommonMethods.GetChannelFactory(serviceUri);
                orgTracingService.Trace("6. Calling the PMC Server to Retrieve Campaign Checklist");
                service = factory.CreateChannel();
                channel = (ICommunicationObject)service;

                // Execute reads Data.CheckListItems only when the returned Success is true.
                result = service.RetrieveCampaignCheckList(mailCampaignKey, licensekey);
                channel.Close();
            }
            catch (CommunicationException cex)
            {
                channel?.Abort();
                throw new InvalidPluginExecutionException("Check Your Timer Interval", cex);
            }
            catch (TimeoutException tex)
            {
                channel?.Close();
                throw new InvalidPluginExecutionException("Timeout/Transaction Failed", tex);
            }
            catch (Exception ex)
            {
                //handle exception
                result.Success = false;
                string _message = string.Empty;
                if (ex.ToString().ToLower().Contains("the remote name could not be resolved"))
                {
                    _message = "1990: Please check your internet connection or contact your network administrator.";
                }
                else
                {
                    _message = ex.ToString();
                }

                result.Message = "Error: " + _message;

                channel?.Close();
            }
            finally
            {
                if (channel != null && channel.State != CommunicationState.Closed)
                {
                    channel.Abort();
                }
            }
            orgTracingService.Trace("Ending retrieve campaign checklist");
            return result;
        }
        
        
        /// <summary>
        /// Returns campaignlist rows with mc_segment and listname whose joined mc_mailchimpsegment
        /// row has mc_campaignid equal to the campaign id. The LinkEntity's default inner join
        /// drops lists without such a segment row.
        /// </summary>
        private EntityCollection getCampaignList(Guid campaignId, IOrganizationService service, ITracingService tracing) {
            tracing.Trace("1.2. retrieving campaign list for Campaign: " + campaignId.ToString());
            var query = new QueryExpression("campaignlist");
            query.ColumnSet.AddColumns("mc_segment", "listname");

            //Join campaign+segment+list to return Active ONLY Campaign List
            var linkEntity = new LinkEntity();
            linkEntity.LinkFromEntityName = "campaignlist";
            linkEntity.LinkFromAttributeName = "mc_segment";
            linkEntity.LinkToEntityName = "mc_mailchimpsegment";
            linkEntity.LinkToAttributeName = "mc_segment";

            var statecodeCondition = new ConditionExpression();
            statecodeCondition.Operator = ConditionOperator.NotNull;
            statecodeCondition.AttributeName = "statecode";

            var linkEntityFilters = new FilterExpression();
            linkEntityFilters.FilterOperator = LogicalOperator.And;

            var campaignCondition = new ConditionExpression();
            campaignCondition.Operator = ConditionOperator.Equal;
            campaignCondition.AttributeName = "mc_campaignid";
            campaignCondition.Values.Add(campaignId);

            // The campaign condition is placed in the link criteria, so it filters the
            // mc_mailchimpsegment side of the join.
            linkEntityFilters.Conditions.Add(campaignCondition);

            linkEntity.LinkCriteria = linkEntityFilters;

            query.LinkEntities.Add(linkEntity);

            var filter = new FilterExpression();
            filter.FilterOperator = LogicalOperator.And;
            // This is the only top-level condition on campaignlist: statecode must have a value.
            filter.Conditions.Add(statecodeCondition);

            query.Criteria = filter;
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// The segment id comes from campaignListIds and is the filter value on
        /// campaignlist.mc_segment. The return value is Guid.Empty when the segment is still inside
        /// its wait window, and otherwise a non-empty id to include.
        /// </summary>
        private Guid CheckWaitCurrentClick(Guid segmentId, int waitMinutes, IOrganizationService service) {
            var query = new QueryExpression("mc_campaignextension");
            query.ColumnSet = new ColumnSet("mc_ccparent", "mc_currentclickts", "mc_currentclick");

            var linkEntity = new LinkEntity();
            linkEntity.LinkFromEntityName = "mc_campaignextension";
            // The join matches mc_campaignextension.mc_currentclick to campaignlist.mc_segment, so
            // the rows are extension records whose current click points at a list carrying this
            // segment.
            linkEntity.LinkFromAttributeName = "mc_currentclick";
            linkEntity.LinkToEntityName = "campaignlist";
            linkEntity.LinkToAttributeName = "mc_segment";

            var segmentCondition = new ConditionExpression();
            // With one value, In behaves as an equality test on the campaign list's mc_segment.
            segmentCondition.Operator = ConditionOperator.In;                        
            segmentCondition.AttributeName = "mc_segment";
            segmentCondition.Values.Add(segmentId);

            var linkEntityFilters = new FilterExpression();
            linkEntityFilters.FilterOperator = LogicalOperator.And;
            linkEntityFilters.Conditions.Add(segmentCondition);

            linkEntity.LinkCriteria = linkEntityFilters;

            query.LinkEntities.Add(linkEntity);

            // add order by start time
            OrderExpression orders = new OrderExpression();
            // Descending order puts the most recent click first, and only Entities[0] is examined.
            orders.AttributeName = "mc_currentclickts";
            orders.OrderType = OrderType.Descending;
            query.Orders.Add(orders);

            var results = service.RetrieveMultiple(query);
            if (results.Entities != null && results.Entities.Count > 0) {
                var result = results.Entities[0];
                Guid currentClickId = Guid.Empty;
                if (result.Attributes.ContainsKey("mc_currentclick") && result["mc_currentclick"] != null)
                {
                    var currentClickRef = (EntityReference)result["mc_currentclick"];
                    currentClickId = currentClickRef.Id;
                }

                if (result.Attributes.ContainsKey("mc_currentclickts") && result["mc_currentclickts"] != null)
                {
                    var currentClickTS = (DateTime)result["mc_currentclickts"];
                    // With waitMinutes 10 at 12:00 UTC, PreviousTime is 11:50. A click at 11:45 is
                    // older, so an id is returned, while a click at 11:55 yields Guid.Empty. With
                    // waitMinutes 0, any click before now passes.
                    var PreviousTime = DateTime.UtcNow.AddMinutes(-waitMinutes);
                    // The segment is returned only when its last click is older than the wait
                    // window; a more recent click falls through to Guid.Empty and the segment is
                    // skipped.
                    if (PreviousTime.CompareTo(currentClickTS) > 0)
                    {
                        return  currentClickId != Guid.Empty ? currentClickId : segmentId;
                    }
                }
                else {
                    // A missing timestamp counts as outside the wait window, so the record's click
                    // reference, or the segment, is returned at once.
                    return currentClickId != Guid.Empty ? currentClickId : segmentId;
                }

                return Guid.Empty;
            }
            // No extension record points at this segment, so the segment itself is included.
            return segmentId;
        }

        /// <summary>
        /// Sparse update: only the attributes set here are written, and all others on the record
        /// keep their values.
        /// </summary>
        private void updateCurrentClick_Pass(Guid campaignExtensionId, IOrganizationService service) {
            Entity campaignEmailExt = new Entity("mc_campaignextension");
            campaignEmailExt.Id = campaignExtensionId;
            campaignEmailExt.Attributes["mc_currentclickfailure"] = false;
            campaignEmailExt.Attributes["mc_currentclickpass"] = false;
            // A null mc_currentclickts makes CheckWaitCurrentClick treat this record as outside
            // the wait window on later runs.
            campaignEmailExt.Attributes["mc_currentclickts"] = null;
            campaignEmailExt.Attributes["mc_currentclickerrormsg"] = String.Empty;
            campaignEmailExt.Attributes["mc_currentclicksync"] = true;
            service.Update(campaignEmailExt);
        }
        private void ResetCurrentClick_Pass(Guid campaignExtensionId, IOrganizationService service)
        {
            Entity campaignEmailExt = new Entity("mc_campaignextension");
            campaignEmailExt.Id = campaignExtensionId;
            campaignEmailExt.Attributes["mc_currentclickfailure"] = false;
            campaignEmailExt.Attributes["mc_currentclickpass"] = false;
            campaignEmailExt.Attributes["mc_currentclickts"] = null;
            campaignEmailExt.Attributes["mc_currentclickerrormsg"] = String.Empty;
            service.Update(campaignEmailExt);
        }

        /// <summary>
        /// Writes only the error message; the pass, failure and sync flags and the timestamp are
        /// left as they were.
        /// </summary>
        private void UpdateCurrentClick(Guid campaignExtensionId, string resultmsg, IOrganizationService service)
        {
            Entity campaignEmailExt = new Entity("mc_campaignextension");
            campaignEmailExt.Id = campaignExtensionId;
            campaignEmailExt.Attributes["mc_currentclickerrormsg"] = resultmsg;
            service.Update(campaignEmailExt);
        }
    }
}
