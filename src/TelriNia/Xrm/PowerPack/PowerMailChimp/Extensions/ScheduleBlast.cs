/*
 * Schedules a MailChimp campaign from a CRM plugin extension. Execute parses pipe-separated
 * key=value parameters, checks the remote campaign status, resolves the send time zone, and
 * gathers related campaign records. It then validates MailChimp's check list and calls the hosted
 * service either to schedule directly or to sync and schedule. Each remote helper opens its own
 * channel to the address held in strPmcServiceAddress, which Execute sets before any of them run.
 * A Result<string> carries success and message between stages, and only a successful run writes
 * the split/scheduled flags and send time back to the campaign record.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using System.ServiceModel;
using Org.BouncyCastle.Crypto;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns;
using Microsoft.Xrm.Sdk.Client;
using System.Globalization;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    /// <summary>
    /// Plugin extension whose Execute returns a status message string. Most failures come back as
    /// that message rather than as an exception.
    /// </summary>
    public class ScheduleBlast : POExtension
    {
        public ScheduleBlast() : base() { }

        /// <summary>The hosted service's address, read once per run.</summary>
        private string strPmcServiceAddress;

        /// <summary>
        /// Only an empty parameter string escapes as an exception. Everything inside the try,
        /// including InvalidPluginExecutionException thrown by the channel helpers, is caught below
        /// and turned into the returned message.
        /// </summary>
        public override string Execute(string strParams, System.IServiceProvider serviceProvider, IOrganizationService service)
        {
            // This check sits before the try, so the POExtensionException reaches the caller
            // instead of becoming a message.
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("Parameters null for P45 Extension");

            // Starts as a success so the status check below runs. Each later stage either replaces
            // this result or sets Success to false, and that flag gates the stages after it.
            Result<string> outResponse = new Result<string>() { Success = true };

            // get plugin context
            var pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // trace logger
            var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            tracingService.Trace("ScheduleBlast.Execute");
            try
            {
                string[] aryParams = strParams.Split('|');
                // Each pipe-separated piece is split on '=' into key and value; for example,
                // "a=1|b=2" gives {a:"1", b:"2"}. A piece without '=' fails on s[1] and a repeated
                // key fails in ToDictionary. For "k=x=y" only "x" is kept. All of these land in
                // the catch below.
                Dictionary<string, string> parameters = aryParams.Select(ap => ap.Split('=')).ToDictionary(v => v[0], s => s[1]);

                // A missing key throws KeyNotFoundException rather than reaching the whitespace
                // check. It is reported through the catch message.
                string strCampaignId = parameters["strCampaignId"];
                if (string.IsNullOrWhiteSpace(strCampaignId))
                {
                    tracingService.Trace("Unable to obtain mailChimpCampaignId from parameters");
                    return "Unable to obtain mailChimpCampaignId from parameters";
                }

                // pmcCampaignId must be a Guid string, or a FormatException ends the run through
                // the catch.
                Guid pmcCampaignId = new Guid(parameters["pmcCampaignId"]);
                tracingService.Trace($"ccId/cId: {strCampaignId}/{pmcCampaignId}");

                string strDate = parameters["strDate"];
                string strTime = parameters["strTime"];
                string strTimeZone = parameters["strTimeZone"];
                // Boolean.Parse accepts only "true"/"false" in any letter case. Any other text
                // throws.
                bool bEnableSplitTest = Boolean.Parse(parameters["bEnableSplitTest"]);

                // The date must match yyyy-MM-dd exactly. Adding the parsed time, such as "14:30",
                // gives a wall-clock moment with DateTimeKind.Unspecified, so it carries no time
                // zone yet.
                DateTime dtDate = System.DateTime.ParseExact(strDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                TimeSpan ts = System.TimeSpan.Parse(strTime);

                dtDate = dtDate.Add(ts);
                if (string.IsNullOrWhiteSpace(strDate) || string.IsNullOrWhiteSpace(strTime))
                {
                    tracingService.Trace($"Missing Date and Time Params");
                    return "Missing Date and Time Params";
                }

                tracingService.Trace($"strDate/strTime/bEnableSplitTest: {strDate}/{strTime}/{bEnableSplitTest}");

                // This token goes to every hosted-service call below and identifies the
                // organization running the plugin.
                var token = new OrgToken(pluginContext.OrganizationId, pluginContext.OrganizationName).ToTokenString();

                CommonMethods.GetAPIInfo(out string userName, out int providerId, out string strApiKey, service);

                // Sets the field that every channel helper reads, so it must come before
                // CheckMailChimpCampaignStatus and the later service calls.
                strPmcServiceAddress = CommonMethods.GetMailChimpURL(service);
                // waitForTaskMinutes later sets how long an email group must stay unmodified
                // before GetAssociatedCampaignId accepts it.
                CommonMethods.GetWaitForTaskMinutes(service, out int waitForTaskMinutes);

                bool bSplit = false;
                bool bSynchronous = false;

                // Returns before any remote call, and the campaign record is left unchanged.
                if (string.IsNullOrWhiteSpace(strPmcServiceAddress) || string.IsNullOrWhiteSpace(strApiKey))
                {
                    return "Missing MailChimp API Key or PMC External Endpoint. Please set in global settings or Power MailChimp configuration.";
                }

                // Check if MC campaign sent/sending already
                if (outResponse.Success)
                {
                    tracingService.Trace("Check MC Campaign Status...");
                    // Replaces outResponse. A campaign that is sent or sending makes it fail. One
                    // already scheduled keeps it successful and sets bSynchronous, which is later
                    // passed to SyncAndScheduleCampaign.
                    CheckMailChimpCampaignStatus(strCampaignId, strApiKey, token, tracingService, out outResponse, out bSynchronous);
                }


                tracingService.Trace($"Campaign Id {pmcCampaignId.ToString()} / {strCampaignId} Opp Order {waitForTaskMinutes}");
                // Schedule MC Campaign via MailChimp APIs
                if (outResponse.Success)
                {
                    tracingService.Trace("Schedule MC Campaign...");
                    // get campaign timezone
                    string strCampaignTimeZoneCode, strCampaignTimeZoneName, strPrimaryUserTimeZoneName;
                    // The strTimeZone parameter is parsed as a Guid and used as the campaign
                    // record id in the time zone lookup. Only strCampaignTimeZoneCode is used
                    // afterwards.
                    RetrieveTimeZoneCode(new Guid(strTimeZone), out strCampaignTimeZoneCode, out strCampaignTimeZoneName, out strPrimaryUserTimeZoneName, service, tracingService);
                    TimeZoneInfo emailTZ = GetTimeZone(strCampaignTimeZoneCode);

                    // ConvertTimeToUtc reads the Unspecified dtDate as a time in emailTZ. For
                    // example, 14:30 in a zone at a fixed UTC+2 becomes 12:30 UTC. A null emailTZ
                    // makes this throw ArgumentNullException, which the catch reports.
                    DateTime dtSchDate = System.TimeZoneInfo.ConvertTimeToUtc(dtDate, emailTZ);

                    // The system time zone Id, not the display name, is what both scheduling calls
                    // receive as the MailChimp time zone.
                    string mailChimpTimeZone = emailTZ.Id;

                    tracingService.Trace($"Get opposite campaigns");
                    // When no rows come back, the record's schedule status is set to a failure
                    // text so the failure is visible on the campaign itself.
                    var oppositeCampaigns = GetOppositeCampaigns(pmcCampaignId, service, tracingService);
                    if (oppositeCampaigns == null || oppositeCampaigns.Entities == null || oppositeCampaigns.Entities.Count == 0)
                    {
                        tracingService.Trace($"Scheduling Failed: No opposite campaigns");
                        UpdateScheduleStatus(pmcCampaignId, "Scheduling Failed: No opposite campaigns", service);

                        return "Scheduling Failed: No opposite campaigns";
                    }

                    var oppositeCampaignIds = new List<Guid>();
                    foreach (var opp in oppositeCampaigns.Entities)
                        oppositeCampaignIds.Add(opp.GetAttributeValue<Guid>(PmcCampaign.Pk));
                    if (oppositeCampaignIds.Count == 0)
                    {
                        tracingService.Trace($"No opposite campaigns");
                        UpdateScheduleStatus(pmcCampaignId, "Scheduling Failed: No opposite campaigns", service);

                        return "Scheduling Failed: No opposite campaigns";
                    }

                    tracingService.Trace($"Get associated campaigns");
                    // The ids returned here serve two purposes. They are excluded from the
                    // associated-campaign scan below, and they are passed to the sync call as its
                    // OppCampaignIdList.
                    var emailCampaignIds = CommonMethods.GetSegmentGuidsFromCrm(oppositeCampaignIds, service);
                    // Get associated campaigns by checking list
                    var associatedCampaignIds = new List<Guid>();
                    // For each remaining campaign, Guid.Empty means its newest email group was
                    // modified too recently. That campaign is then left out instead of being
                    // added.
                    foreach (var campaignId in oppositeCampaignIds.Where(id => !emailCampaignIds.Contains(id)))
                    {
                        var associatedCampaignId = GetAssociatedCampaignId(campaignId, waitForTaskMinutes, service);
                        if (associatedCampaignId != Guid.Empty)
                        {
                            tracingService.Trace($"adding associated campaignId {associatedCampaignId.ToString()}");
                            associatedCampaignIds.Add(associatedCampaignId);
                        }
                    }

                    tracingService.Trace($"get listItems from parent list!!!");
                    // Get campaign check list
                    Result<CampaignCheckList> campaignCheckList = RetrieveCampaignCheckList(strCampaignId, strApiKey, tracingService, token);

                    // validate campaign check listitems
                    if (campaignCheckList != null && campaignCheckList.Success)
                    {
                        tracingService.Trace($"check check list items");
                        IEnumerable<string> checkListErrors = null;
                        // Any associated or returned campaign id makes this a split send. In that
                        // case check-list errors headed "Automation Email" are ignored, while a
                        // plain send treats every "error" item as blocking.
                        if (associatedCampaignIds.Count > 0 || emailCampaignIds.Count > 0)
                        {
                            tracingService.Trace($"asssociated campaign");
                            bSplit = true;
                            checkListErrors = campaignCheckList.Data.CheckListItems.Where(item => item.Type == "error" && item.Heading != "Automation Email").Select(item => item.Details);
                        }
                        else
                        {
                            bSplit = false;
                            checkListErrors = campaignCheckList.Data.CheckListItems.Where(item => item.Type == "error").Select(item => item.Details);
                        }

                        // Scheduling goes ahead only when no blocking check-list error remains.
                        // Count() enumerates the deferred Where/Select query at this point.
                        if (checkListErrors != null && checkListErrors.Count() == 0)
                        {
                            // Perform Synchronous Call
                            if (bSplit)
                            {
                                // The split path sends the local wall-clock dtDate plus the time
                                // zone Id. The direct path below sends the UTC-converted
                                // dtSchDate.
                                outResponse = SyncAndScheduleCampaign(pmcCampaignId, strCampaignId, associatedCampaignIds, emailCampaignIds, bSynchronous, bEnableSplitTest, dtDate, mailChimpTimeZone, token, strApiKey, tracingService);
                            }
                            else // Perform Asynchronous Call as there are no split test or associated campaigns
                            {
                                outResponse = ScheduleMailChimpCampaign(strCampaignId, dtSchDate, bEnableSplitTest, mailChimpTimeZone, token, strApiKey, tracingService);
                            }

                        }
                        else
                        {
                            outResponse.Success = false;
                            if (checkListErrors != null)
                                outResponse.Message = String.Join("; ", new string[] { String.Join("; ", checkListErrors) });
                            else
                                outResponse.Message = "Unable to obtain campaign check list.";
                        }
                    }
                    else
                    {
                        outResponse.Success = false;
                        // A failed check-list read passes on that helper's message, such as its
                        // connection-timeout text.
                        outResponse.Message = campaignCheckList.Message;
                    }

                }

                // The record is written only on success. A split send gets IsSplit true and
                // Scheduled false, a direct send the reverse, and both store dtDate as the send
                // time.
                if (outResponse.Success && bSplit)
                {
                    UpdateScheduleBlast(pmcCampaignId, true, false, dtDate, service);
                }
                else if (outResponse.Success)
                {
                    UpdateScheduleBlast(pmcCampaignId, false, true, dtDate, service);
                }
            }
            catch (Exception ex)
            {
                // The connection-closed text is matched case-insensitively against the whole
                // exception text, including inner exceptions. That case gets a fixed message; any
                // other exception returns its own Message.
                if (ex.ToString().ToLower().Contains("the underlying connection was closed"))
                    outResponse = new Result<string>() { Success = false, Message = "Problem occurred connecting to PMC server." };
                else
                    outResponse = new Result<string>() { Success = false, Message = ex.Message };
            }

            tracingService.Trace($"S41.Execute: {outResponse.Message}");
            // On the scheduling paths this is the message from the hosted service's result, so its
            // wording is set remotely.
            return outResponse.Message;
        }

        /// <summary>
        /// Opens a channel, calls the service and closes the channel. Communication errors abort
        /// the channel and rethrow, and timeouts close it and rethrow, both as
        /// InvalidPluginExecutionException. Other exceptions become a failed result whose message
        /// carries the exception text.
        /// </summary>
        private Result<string> ScheduleMailChimpCampaign(string strCampaignId, DateTime dtDate, bool bEnableSplitTest, string schedTimeZone, string token, string strApiKey, ITracingService tracingService)
        {
            Result<string> outResponse = new Result<string>() { Success = false };

            ICommunicationObject closable = null;
            IPMCService svc = null;

            try
            {
                var channelFactory = CommonMethods.GetChannelFactory(strPmcServiceAddress);

                tracingService.Trace("Scheduling MailChimp campaign...");
                svc = channelFactory.CreateChannel();
                closable = (ICommunicationObject)svc;

                outResponse = svc.ScheduleMailChimpCampaign(strCampaignId, dtDate, bEnableSplitTest, schedTimeZone, token);

                // Closing here on success moves the channel to Closed, so the finally block does
                // not abort it.
                closable.Close();
            }
            catch (CommunicationException ex)
            {
                closable?.Abort();

                throw new InvalidPluginExecutionException("PowerMailChimp Service Error.", ex);
            }
            catch (TimeoutException ex)
            {
                closable?.Close();

                throw new InvalidPluginExecutionException("Connection Timeout Occurred", ex);
            }
            catch (Exception ex)
            {
                // Success is set false on whatever result is currently held. That may already be
                // the service's result if the exception came from Close.
                outResponse.Success = false;

                string msg = string.Empty;
                if (ex.ToString().ToLower().Contains("the underlying connection was closed"))
                    msg = "Connection Timeout Occurred";
                else
                    msg = ex.ToString();
                outResponse.Message = $"Unable to schedule MailChimp campaign: {msg}";

                closable?.Close();
            }
            finally
            {
                // Any channel not in the Closed state, such as one left Faulted or one whose Close
                // in a catch failed, is aborted so it is not left open.
                if (closable != null && closable.State != CommunicationState.Closed)
                {
                    closable.Abort();
                }
            }

            tracingService.Trace($"Done ScheduleCampaign");
            return outResponse;
        }

        /// <summary>
        /// Uses the same channel pattern as ScheduleMailChimpCampaign. Execute passes its
        /// associated campaign ids as CampaignIdList and the ids from GetSegmentGuidsFromCrm as
        /// OppCampaignIdList.
        /// </summary>
        private Result<string> SyncAndScheduleCampaign(Guid pmcCampaignId, string strCampaignId, List<Guid> CampaignIdList, List<Guid> OppCampaignIdList, bool bSynchronous, bool bEnableSplit, DateTime dtDate, string schedTimeZone, string token, string strApiKey, ITracingService tracingService)
        {
            Result<string> outResponse = new Result<string>() { Success = false };

            ICommunicationObject closable = null;
            IPMCService svc = null;

            try
            {
                var channelFactory = CommonMethods.GetChannelFactory(strPmcServiceAddress);

                tracingService.Trace("Synchronizing campaign data to MailChimp...");
                svc = channelFactory.CreateChannel();
                closable = (ICommunicationObject)svc;

                outResponse = svc.SyncAndScheduleCampaign(pmcCampaignId, strCampaignId, CampaignIdList, OppCampaignIdList, bSynchronous, bEnableSplit, dtDate, schedTimeZone, token);

                closable.Close();
            }
            catch (CommunicationException ex)
            {
                closable?.Abort();

                throw new InvalidPluginExecutionException("PowerMailChimp Service Error.", ex);
            }
            catch (TimeoutException ex)
            {
                closable?.Close();

                throw new InvalidPluginExecutionException("Connection Timeout Occurred", ex);
            }
            catch (Exception ex)
            {
                outResponse.Success = false;

                string msg = string.Empty;
                if (ex.ToString().ToLower().Contains("the underlying connection was closed"))
                    msg = "Connection Timeout Occurred";
                else
                    msg = ex.ToString();
                outResponse.Message = $"Unable to schedule MailChimp campaign: {msg}";

                closable?.Close();
            }
            finally
            {
                if (closable != null && closable.State != CommunicationState.Closed)
                {
                    closable.Abort();
                }
            }

            tracingService.Trace("Synchronization, campaign scheduled to send successfully.");
            return outResponse;
        }


        /// <summary>
        /// Uses the same channel pattern. The returned result's Data holds the check-list items
        /// that Execute filters by Type and Heading.
        /// </summary>
        private Result<CampaignCheckList> RetrieveCampaignCheckList(string strCampaignId, string strApiKey, ITracingService tracingService, string token)
        {
            var response = new Result<CampaignCheckList>() { Success = false };

            ICommunicationObject closable = null;
            IPMCService svc = null;

            try
            {
                var channelFactory = CommonMethods.GetChannelFactory(strPmcServiceAddress);

                tracingService.Trace("Reading Campaign Check List...");
                svc = channelFactory.CreateChannel();
                closable = (ICommunicationObject)svc;

                response = svc.RetrieveCampaignCheckList(strCampaignId, token);

                closable.Close();
            }
            catch (CommunicationException ex)
            {
                closable?.Abort();

                throw new InvalidPluginExecutionException("PowerMailChimp Service Error.", ex);
            }
            catch (TimeoutException ex)
            {
                closable?.Close();

                throw new InvalidPluginExecutionException("Connection Timeout Occurred", ex);
            }
            catch (Exception ex)
            {
                response.Success = false;

                string msg = string.Empty;
                if (ex.ToString().ToLower().Contains("the underlying connection was closed"))
                    msg = "Connection Timeout Occurred";
                else
                    msg = ex.ToString();
                response.Message = $"Error occurred reading campaign check list. {msg}";

                closable?.Close();
            }
            finally
            {
                if (closable != null && closable.State != CommunicationState.Closed)
                {
                    closable.Abort();
                }
            }

            tracingService.Trace("Done retreiving campaign check list.");
            return response;
        }

        /// <summary>
        /// Returns campaign rows that join (inner join, the LinkEntity default) to schedule-blast
        /// rows on PmcCampaign.Pk. The linked row's PmcCampaign.Pk must equal pmcCampaignId, and
        /// the campaign row's PmcScheduleBlast.Pk attribute must be non-null. Only the key and
        /// schedule-blast columns are returned.
        /// </summary>
        private EntityCollection GetOppositeCampaigns(Guid pmcCampaignId, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace($"GetOppositeCampaigns: {pmcCampaignId.ToString()}");
            QueryExpression query = new QueryExpression(PmcCampaign.EntityLogicalName);
            query.ColumnSet.AddColumns(new string[] { PmcCampaign.Pk, PmcCampaign.ScheduleBlast });

            LinkEntity linkEntity = new LinkEntity();
            linkEntity.LinkFromEntityName = PmcCampaign.EntityLogicalName;
            linkEntity.LinkFromAttributeName = PmcCampaign.Pk;
            linkEntity.LinkToEntityName = PmcScheduleBlast.EntityLogicalName;
            linkEntity.LinkToAttributeName = PmcCampaign.Pk;

            ConditionExpression scheduleBlastCondition = new ConditionExpression();
            scheduleBlastCondition.Operator = ConditionOperator.NotNull;
            scheduleBlastCondition.AttributeName = PmcScheduleBlast.Pk;

            ConditionExpression campaignIdCondition = new ConditionExpression();
            campaignIdCondition.Operator = ConditionOperator.Equal;
            campaignIdCondition.AttributeName = PmcCampaign.Pk;
            campaignIdCondition.Values.Add(pmcCampaignId);

            FilterExpression outerLinkFilter = new FilterExpression();
            outerLinkFilter.FilterOperator = LogicalOperator.And;
            outerLinkFilter.Conditions.Add(campaignIdCondition);
            linkEntity.LinkCriteria = outerLinkFilter;
            query.LinkEntities.Add(linkEntity);

            FilterExpression filter = new FilterExpression();
            filter.FilterOperator = LogicalOperator.And;
            filter.Conditions.Add(scheduleBlastCondition);
            query.Criteria = filter;

            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// Does nothing for Guid.Empty. The Update sends only the status column, so other fields of
        /// the record keep their values.
        /// </summary>
        private void UpdateScheduleStatus(Guid pmcCampaignId, string scheduleStatus, IOrganizationService service)
        {
            if (pmcCampaignId != Guid.Empty)
            {
                Entity campaign = new Entity(PmcCampaign.EntityLogicalName);
                campaign.Id = pmcCampaignId;
                campaign.Attributes[AsyncPmcBlastTable.ColumnNames.ScheduleStatus] = scheduleStatus;

                service.Update(campaign);
            }
        }

        /// <summary>
        /// Writing an empty schedule status clears any failure text that UpdateScheduleStatus
        /// stored on an earlier failed run.
        /// </summary>
        private void UpdateScheduleBlast(Guid pmcCampaignId, bool bIsSplit, bool bIsScheduled, DateTime dtSendTime, IOrganizationService service)
        {

            Entity campaign = new Entity(PmcCampaign.EntityLogicalName);
            campaign.Id = pmcCampaignId;
            campaign.Attributes[AsyncPmcBlastTable.ColumnNames.IsSplit] = bIsSplit;
            campaign.Attributes[AsyncPmcBlastTable.ColumnNames.Scheduled] = bIsScheduled;
            campaign.Attributes[AsyncPmcBlastTable.ColumnNames.DateTimeToSend] = dtSendTime;
            campaign.Attributes[AsyncPmcBlastTable.ColumnNames.ScheduleStatus] = string.Empty;

            service.Update(campaign);
        }

        /// <summary>
        /// Reads the first campaign with id sqId and takes its numeric time zone code. It then
        /// looks up the PmcTimeZone row with that code and returns that row's standard name as
        /// timeZoneCode. All outputs start empty, and the two name outputs come from the campaign
        /// row.
        /// </summary>
        private void RetrieveTimeZoneCode(Guid sqId, out string timeZoneCode, out string timeZoneName, out string primaryUserTimeZoneName, IOrganizationService service, ITracingService tracingService)
        {
            timeZoneCode = string.Empty;
            timeZoneName = string.Empty;
            primaryUserTimeZoneName = string.Empty;
            // -1 marks that no code was found, and the early return below then leaves timeZoneCode
            // empty.
            int userTimeZoneCode = -1;
            QueryExpression query = null;
            try
            {
                query = new QueryExpression(PmcCampaign.EntityLogicalName);
                query.Criteria.AddCondition(new ConditionExpression
                {
                    Operator = ConditionOperator.Equal,
                    AttributeName = "pmc_pmccampaignid",
                    Values = { sqId }
                });
                query.ColumnSet = new ColumnSet(PmcCampaign.SiTimeZoneCode,
               "pmc_primaryuser",
               "pmc_eventtimezone");

                var result = service.RetrieveMultiple(query);
                if (result != null && result.Entities.Count > 0)
                {
                    Entity campaign = result.Entities[0];

                    if (campaign.Contains(PmcCampaign.SiTimeZoneCode))
                        userTimeZoneCode = (int)campaign.Attributes[PmcCampaign.SiTimeZoneCode];

                    if (campaign.Contains("pmc_primaryuser"))
                        primaryUserTimeZoneName = campaign.Attributes["pmc_primaryuser"].ToString();

                    if (campaign.Contains("pmc_eventtimezone"))
                        timeZoneName = campaign.Attributes["pmc_eventtimezone"].ToString();
                }

                // Without a numeric code there is nothing to match in PmcTimeZone, so the outputs
                // keep whatever the campaign row supplied.
                if (userTimeZoneCode < 0)
                    return;

                QueryExpression timeZoneQuery = new QueryExpression(PmcTimeZone.EntityLogicalName);
                timeZoneQuery.Criteria.AddCondition(new ConditionExpression
                {
                    Operator = ConditionOperator.Equal,
                    AttributeName = PmcTimeZone.SiTimeZoneCode,
                    Values = { userTimeZoneCode }
                });
                timeZoneQuery.ColumnSet = new ColumnSet(PmcTimeZone.StandardName);

                var tzResult = service.RetrieveMultiple(timeZoneQuery);
                if (tzResult != null && tzResult.Entities.Count > 0)
                {
                    Entity timeZone = tzResult.Entities[0];

                    if (timeZone.Contains(PmcTimeZone.StandardName))
                        timeZoneCode = timeZone.Attributes[PmcTimeZone.StandardName].ToString();
                }
            }
            catch (Exception)
            { }
          
        }
        /// <summary>
        /// Matches tzName against system time zone Ids ignoring case, so "pacific standard time"
        /// finds "Pacific Standard Time". It returns null when nothing matches.
        /// </summary>
        private TimeZoneInfo GetTimeZone(string tzName)
        {
            var systemTZs = TimeZoneInfo.GetSystemTimeZones();
            if (systemTZs == null || systemTZs.Count < 1)
                return null;

            var qTimeZones = systemTZs.Where(t => t.Id.ToUpper().Equals(tzName.ToUpper())).ToList();

            if (qTimeZones == null || qTimeZones.Count < 1)
                return null;

            // Looks the zone up again by the exact Id found above, so the returned object comes
            // from FindSystemTimeZoneById.
            return TimeZoneInfo.FindSystemTimeZoneById(qTimeZones[0].Id);
        }
        /// <summary>
        /// Uses the same case-insensitive Id lookup as GetTimeZone. When no zone matches, origDate
        /// is returned unchanged instead of being converted.
        /// </summary>
        private DateTime ConvertToTZFromUTC(DateTime origDate, string tzName)
        {
            var systemTZs = TimeZoneInfo.GetSystemTimeZones();
            if (systemTZs == null || systemTZs.Count < 1)
                return origDate;

            var qTimeZones = systemTZs.Where(t => t.Id.ToUpper().Equals(tzName.ToUpper())).ToList();

            if (qTimeZones == null || qTimeZones.Count < 1)
                return origDate;

            var newTZ = TimeZoneInfo.FindSystemTimeZoneById(qTimeZones[0].Id);

            return TimeZoneInfo.ConvertTimeFromUtc(origDate, newTZ);
        }

        /// <summary>
        /// Always assigns both outputs: a success result with bSynchronous false to start.
        /// Exceptions are handled with the same channel pattern as the other helpers, and the
        /// campaign status is mapped afterwards.
        /// </summary>
        private void CheckMailChimpCampaignStatus(string strCampaignId, string strApiKey, string token, ITracingService tracingService, out Result<string> outResponse, out bool bSynchronous)
        {
            outResponse = new Result<string>() { Success = true };
            bSynchronous = false;

            Result<CampaignStatus> result = new Result<CampaignStatus>() { Success = false };

            ICommunicationObject closable = null;
            IPMCService svc = null;

            try
            {
                var channelFactory = CommonMethods.GetChannelFactory(strPmcServiceAddress);

                tracingService.Trace("Reading Campaign Status...");
                svc = channelFactory.CreateChannel();
                closable = (ICommunicationObject)svc;

                result = svc.CheckMailChimpCampaignStatus(strCampaignId, token);

                closable.Close();
            }
            catch (CommunicationException ex)
            {
                closable?.Abort();

                throw new InvalidPluginExecutionException("PowerMailChimp Service Error!", ex);
            }
            catch (TimeoutException ex)
            {
                closable?.Close();

                throw new InvalidPluginExecutionException("Connection Timeout Occurred", ex);
            }
            catch (Exception ex)
            {
                outResponse.Success = false;

                string msg = string.Empty;
                if (ex.ToString().ToLower().Contains("the underlying connection was closed"))
                    msg = "Connection Timeout Occurred";
                else
                    msg = ex.ToString();
                outResponse.Message = $"Error checking MailChimp campaign status: {msg}";

                closable?.Close();
            }
            finally
            {
                if (closable != null && closable.State != CommunicationState.Closed)
                {
                    closable.Abort();
                }
            }

            tracingService.Trace("Done checking campaign status.");
            // The mapping is: sent and sending fail with a message; schedule succeeds with
            // bSynchronous true; any other status keeps outResponse as it stands.
            if (result.Success)
            {
                if (result.Data == CampaignStatus.sent)
                {
                    outResponse.Success = false;
                    outResponse.Message = "MailChimp campaign already sent.";
                }
                else if (result.Data == CampaignStatus.sending)
                {
                    outResponse.Success = false;
                    outResponse.Message = "MailChimp campaign currently sending.";
                }
                else if (result.Data == CampaignStatus.schedule)
                {
                    outResponse.Success = true;
                    bSynchronous = true;
                    outResponse.Message = "MailChimp campaign already scheduled.  Proceed with Synchronization.";
                }
            }
            else
            {
                // When the status call did not succeed, the failure carries result's message. The
                // status read is then treated as blocking.
                outResponse.Success = false;
                outResponse.Message = result.Message;
            }
        }

        /// <summary>
        /// Reads email groups linked to campaignId, newest modification first, and looks only at
        /// the first one. The result is that group's campaign reference, or campaignId when the
        /// reference is missing, when the group is old enough or has no modification time. A group
        /// modified within the last waitMinutes gives Guid.Empty.
        /// </summary>
        private Guid GetAssociatedCampaignId(Guid campaignId, int waitMinutes, IOrganizationService service)
        {
            QueryExpression query = new QueryExpression(PmcEmailGroup.EntityLogicalName);
            query.ColumnSet = new ColumnSet(new string[] { PmcEmailGroup.LegOrder, PmcEmailGroup.LastModifiedOn, PmcEmailGroup.CampaignId });

            LinkEntity linkEntity = new LinkEntity();
            linkEntity.LinkFromEntityName = PmcEmailGroup.EntityLogicalName;
            linkEntity.LinkFromAttributeName = PmcEmailGroup.CampaignId;
            linkEntity.LinkToEntityName = PmcCampaign.EntityLogicalName;
            linkEntity.LinkToAttributeName = PmcCampaign.Pk;

            ConditionExpression linkEntityExpr = new ConditionExpression();
            // In with a single value matches only that one campaign id.
            linkEntityExpr.Operator = ConditionOperator.In;
            linkEntityExpr.AttributeName = PmcCampaign.Pk;
            linkEntityExpr.Values.Add(campaignId);

            FilterExpression linkFilter = new FilterExpression();
            linkFilter.FilterOperator = LogicalOperator.And;
            linkFilter.Conditions.Add(linkEntityExpr);
            linkEntity.LinkCriteria = linkFilter;
            query.LinkEntities.Add(linkEntity);

            OrderExpression orderByModifiedOnDesc = new OrderExpression();
            orderByModifiedOnDesc.AttributeName = PmcEmailGroup.LastModifiedOn;
            orderByModifiedOnDesc.OrderType = OrderType.Descending;
            query.Orders.Add(orderByModifiedOnDesc);

            EntityCollection collection = service.RetrieveMultiple(query);

            // A campaign with no email groups counts as its own associated campaign and is
            // returned unchanged.
            if (collection.Entities == null || collection.Entities.Count == 0)
                return campaignId;

            Entity appropriateGroupEntity = collection.Entities[0];

            Guid guidReturn = Guid.Empty;

            if (appropriateGroupEntity.Attributes.ContainsKey(PmcEmailGroup.CampaignId) && appropriateGroupEntity[PmcEmailGroup.CampaignId] != null)
            {
                EntityReference er = (EntityReference)appropriateGroupEntity[PmcEmailGroup.CampaignId];
                guidReturn = er.Id;
            }

            if (appropriateGroupEntity.Attributes.ContainsKey(PmcEmailGroup.LastModifiedOn) && appropriateGroupEntity[PmcEmailGroup.LastModifiedOn] != null)
            {
                DateTime dtmEmailGroupLastModified = (DateTime)appropriateGroupEntity[PmcEmailGroup.LastModifiedOn];
                // Both timestamps go through ConvertToUTC before comparing, so they are compared
                // in the same kind.
                dtmEmailGroupLastModified = ConvertToUTC(dtmEmailGroupLastModified);

                DateTime dtmNow = DateTime.Now;
                // waitMinutes is a number of minutes. With waitMinutes 10 and the current time
                // 12:00, the cutoff is 11:50. A group modified at 11:45 qualifies, while one
                // modified at 11:55 yields Guid.Empty.
                dtmNow = dtmNow.AddMinutes(-waitMinutes);
                dtmNow = ConvertToUTC(dtmNow);

                // CompareTo > 0 means the cutoff is later than the group's last modification, so
                // the group has been idle longer than waitMinutes.
                if (dtmNow.CompareTo(dtmEmailGroupLastModified) > 0)
                    return guidReturn != Guid.Empty ? guidReturn : campaignId;
            }
            else
                return guidReturn != Guid.Empty ? guidReturn : campaignId;

            return Guid.Empty;
        }

        /// <summary>
        /// ConvertTime to UTC converts Local and Unspecified values using the machine's local zone.
        /// Values already of Utc kind come back unchanged.
        /// </summary>
        private DateTime ConvertToUTC(DateTime dtmDate)
        {
            return TimeZoneInfo.ConvertTime(dtmDate, TimeZoneInfo.Utc);
        }
    }
}
