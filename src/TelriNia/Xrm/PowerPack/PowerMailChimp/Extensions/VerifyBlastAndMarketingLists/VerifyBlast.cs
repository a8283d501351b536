/*
 * Decides whether a blast's remote campaign can still be sent, returning an empty string when it
 * can and a reason otherwise. Execute parses the pipe-separated parameters, builds the
 * organization token key and fetches the campaign status over a WCF channel. Campaigns that are
 * sending or already sent are rejected; a scheduled campaign is unscheduled through
 * UnScheduleCampaign on a second channel, and that result decides the answer. Exceptions,
 * including channel failures rewrapped as InvalidPluginExecutionException, are caught and returned
 * as their message, so nothing is thrown to the caller.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.VerifyBlastAndMarketingLists
{
    using Microsoft.Xrm.Sdk;
    using TelriNia.Xrm.Common;
    using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns;
    using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
    using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
    using System;
    using System.Linq;
    using System.ServiceModel;
    using Org.BouncyCastle.Crypto;

    /// <summary>
    /// Custom action to verify that the campaign of a blast can still be sent
    /// </summary>
    public class VerifyBlast : POExtension
    {

        /// <summary>
        /// Constructor 
        /// </summary>
        public VerifyBlast()
        {
        }


        /// <summary>
        /// Entry point for this custom action
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            try
            {
                // Unlike UnScheduleBlast, blank parameters return a message here instead of
                // throwing.
                if (string.IsNullOrWhiteSpace(strParams))
                    return "Parameters cannot be blank.";

                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                tracingService.Trace("Custom Action Initialized...");

                // The key is built before parsing, from the organization id and name, and is
                // passed to both remote calls.
                string key = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();

                string[] arrParams = strParams.Split('|');
                // For m_campaignid=C|blastid=G this yields two entries; a pair without '=' or a
                // duplicate key throws, and its message is returned by the outer catch.
                var dctParams = arrParams.Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);

                string strMailChimpCampaignId = dctParams["m_campaignid"];
                // A blank campaign id returns before the blast id is parsed, so blastid is not
                // checked in that case.
                if (string.IsNullOrWhiteSpace(strMailChimpCampaignId))
                {
                    tracingService.Trace("Campaign is not available for the current blast.");
                    return "Campaign is not available for the current blast.";
                }

                tracingService.Trace("strMailChimpCampaignId : " + strMailChimpCampaignId);
                // A malformed blastid throws FormatException here, and its message becomes the
                // reply.
                Guid blastGuid = new Guid(dctParams["blastid"]);

                string retMessage = string.Empty;
                Result<CampaignStatus> checkCampaignResult = new Result<CampaignStatus>();
                // Declared outside the try so the catch and finally blocks can reach whatever
                // channel was created.
                ICommunicationObject channel = null;
                IPMCService _client = null;

                try
                {
                    ChannelFactory<IPMCService> cf = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                    tracingService.Trace("About to create the channel");
                    _client = cf.CreateChannel();
                    channel = (ICommunicationObject)_client;

                    checkCampaignResult = _client.CheckMailChimpCampaignStatus(strMailChimpCampaignId, key);

                    channel.Close();
                }
                catch (CommunicationException cex)
                {
                    // A faulted channel is aborted; the wrapped exception is caught by the outer
                    // handler and only its message is returned.
                    channel?.Abort();
                    throw new InvalidPluginExecutionException("An error occurred when trying to execute the plug-in", cex);
                }
                catch (System.TimeoutException tex)
                {

                    channel?.Close();
                    throw new InvalidPluginExecutionException("A server time out occured", tex);
                }
                catch (Exception ex)
                {
                    // Other failures become a failed result, so the method goes on to return this
                    // message rather than throwing.
                    checkCampaignResult.Success = false;

                    string errorDetail = string.Empty;
                    // Errors mentioning cannotrefreshcampaignexception are reduced to that marker;
                    // others keep the full exception text.
                    if (ex.ToString().ToLower().Contains("cannotrefreshcampaignexception"))
                    {
                        errorDetail = "cannotrefreshcampaignexception";
                    }
                    else
                    {
                        errorDetail = ex.ToString();
                    }
                    checkCampaignResult.Message = "An error occurred while execution - " + errorDetail;
                    channel?.Close();
                }
                finally
                {
                    // Abort runs for any channel not yet Closed, covering a Close that threw or a
                    // path that never closed it.
                    if (channel != null && channel.State != CommunicationState.Closed)
                    {
                        channel.Abort();
                    }
                }

                tracingService.Trace("Connected Successfully, going further");
                // Only a successful status check is examined further; a failed one falls through
                // to return its message.
                if (checkCampaignResult.Success)
                {
                    // Sending and sent campaigns are refused and scheduled ones are unscheduled.
                    // Any other status leaves Success true, so the blast counts as verified.
                    if (checkCampaignResult.Data == CampaignStatus.sending)
                    {
                        checkCampaignResult.Success = false;
                        checkCampaignResult.Message = "This campaign is currently being sent.";
                    }
                    else if (checkCampaignResult.Data == CampaignStatus.sent)
                    {
                        checkCampaignResult.Success = false;
                        checkCampaignResult.Message = "This campaign has already been sent.";
                    }
                    else if (checkCampaignResult.Data == CampaignStatus.schedule)
                    {
                        // A scheduled campaign must be unscheduled before it can pass, and this
                        // outcome replaces the status result. No blast record is updated on this
                        // path.
                        Result<bool> unscheduleResult = UnScheduleCampaign(strMailChimpCampaignId, key, tracingService, service);

                        checkCampaignResult.Success = unscheduleResult.Success;
                        checkCampaignResult.Message = unscheduleResult.Message;                        
                        
                    }
                }

                // An empty string signals success to the caller; any non-empty reply is the reason
                // for refusal.
                if(checkCampaignResult.Success)
                {
                    tracingService.Trace("Returning the success status" + checkCampaignResult.Message);
                    return string.Empty;
                }
                else
                {
                    tracingService.Trace("Returning the failure status" + checkCampaignResult.Message);
                    return checkCampaignResult.Message;
                }


            }
            catch (POExtensionException ex)
            {
                // Both handlers return only the exception message without the stack trace, unlike
                // UnScheduleBlast, which returns the full exception text.
                return ex.Message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }                        
        }

        /// <summary>
        /// Behaves like UnScheduleBlast.UnScheduleCampaign: a fresh channel per call, communication
        /// and timeout errors rethrown wrapped, and other errors returned as a failed result.
        /// </summary>
        private Result<bool> UnScheduleCampaign(string strMailChimpCampaignId, string key, ITracingService tracingService, IOrganizationService service)
        {
            tracingService.Trace("Execute UnSchedule called");
            Result<bool> unscheduleResult = new Result<bool>();

            ICommunicationObject channel = null;
            IPMCService _client = null;



            try
            {
                ChannelFactory<IPMCService> cf = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                tracingService.Trace("About to create the channel");
                _client = cf.CreateChannel();
                channel = (ICommunicationObject)_client;

                unscheduleResult = _client.UnscheduleMailChimpCampaign(strMailChimpCampaignId, key);

                channel.Close();
            }
            catch (CommunicationException cex)
            {
                channel?.Abort();
                throw new InvalidPluginExecutionException("An error occurred when trying to execute the plug-in", cex);
            }
            catch (System.TimeoutException tex)
            {

                channel?.Close();
                throw new InvalidPluginExecutionException("A server time out occured", tex);
            }
            catch (Exception ex)
            {
                unscheduleResult.Success = false;

                string errorDetail = string.Empty;
                if (ex.ToString().ToLower().Contains("cannotrefreshcampaignexception"))
                {
                    errorDetail = "cannotrefreshcampaignexception";
                }
                else
                {
                    errorDetail = ex.ToString();
                }
                unscheduleResult.Message = "An error occurred while execution - " + errorDetail;
                channel?.Close();
            }
            finally
            {
                if (channel != null && channel.State != CommunicationState.Closed)
                {
                    channel.Abort();
                }
            }

            tracingService.Trace("Returning back");
            return unscheduleResult;
        }
    }
}
