/*
 * Unschedules the remote campaign tied to a blast and, when that succeeds, clears the blast's
 * scheduling fields. Execute parses the pipe-separated parameters, builds an organization token as
 * the key, and asks the IPMCService endpoint for the campaign status over one WCF channel. Only
 * for a scheduled campaign does it call UnScheduleCampaign, which opens a second channel for the
 * unschedule request. A successful unschedule is followed by UpdateBlastCampaignId writing the
 * blast record. Every outcome comes back as a message string; apart from blank parameters,
 * exceptions are caught and returned as text.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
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
    /// Custom action to unschedule the campaign of a blast
    /// </summary>
    public class UnScheduleBlast : POExtension
    {
        /// <summary>
        /// Constructor 
        /// </summary>
        public UnScheduleBlast()
        {
        }


        /// <summary>
        /// Expects strParams like m_campaignid=C|blastid=&lt;guid&gt;; both keys are required,
        /// since a missing one throws KeyNotFoundException, which the outer catch returns as
        /// exception text.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            // This check sits outside the try, so blank input is the one case that throws to the
            // caller.
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("Parameters cannot be blank.");

            string strMessage = string.Empty;
            try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                tracingService.Trace("Custom Action Initialized...");
                string[] arrParams = strParams.Split('|');
                // Each pair splits on '='; a pair lacking '=' or a duplicate key throws, and the
                // resulting exception text is returned.
                var dctParams = arrParams.Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
                string strMailChimpCampaignId = dctParams["m_campaignid"];
                // The blast id is parsed before the campaign id is checked, so a malformed Guid is
                // reported even when the campaign id is blank.
                Guid blastGuid = new Guid(dctParams["blastid"]);

                if (string.IsNullOrWhiteSpace(strMailChimpCampaignId))
                    return "Campaign is not available for the current blast.";

                tracingService.Trace("strMailChimpCampaignId : " + strMailChimpCampaignId);
                // The token is derived from the organization id and name and is passed as the key
                // on both remote calls.
                string key = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();

                Result<CampaignStatus> checkCampaignResult = new Result<CampaignStatus>();
                // Declared outside the try so the catch and finally blocks can abort or close
                // whatever channel was created.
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
                    // A faulted channel is aborted rather than closed; the wrapped exception is
                    // caught by the outer handler below and returned as its full text.
                    channel?.Abort();
                    throw new InvalidPluginExecutionException("An error occurred when trying to execute the plug-in", cex);
                }
                catch (System.TimeoutException tex)
                {

                    // On timeout the channel is closed rather than aborted; if it is still not
                    // Closed afterwards, the finally block aborts it.
                    channel?.Close();
                    throw new InvalidPluginExecutionException("A server time out occured", tex);
                }
                catch (Exception ex)
                {
                    // Any other failure is kept as a failed result instead of being thrown, so
                    // control continues below and this message is returned.
                    checkCampaignResult.Success = false;

                    string errorDetail = string.Empty;
                    // Errors mentioning cannotrefreshcampaignexception are reduced to that marker;
                    // any other error keeps the whole exception text, including its stack trace.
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
                // A failed status check skips straight to returning its message.
                if (checkCampaignResult.Success)
                {
                    // Only a scheduled campaign is unscheduled; any other status produces the
                    // fixed refusal message below.
                    if (checkCampaignResult.Data == CampaignStatus.schedule)
                    {
                        tracingService.Trace("Check for the campaign status returned succesfully.");
                        Result<bool> unscheduleResult = UnScheduleCampaign(strMailChimpCampaignId, key, tracingService, service);

                        // The unschedule outcome replaces the status result, so one message is
                        // returned for both steps.
                        checkCampaignResult.Success = unscheduleResult.Success;
                        checkCampaignResult.Message = unscheduleResult.Message;

                        // The blast record is reset only after the remote unschedule reported
                        // success, so a failure leaves its campaign id in place.
                        if (checkCampaignResult.Success)
                            UpdateBlastCampaignId(blastGuid, service);
                    }
                    else
                    {
                        checkCampaignResult.Success = false;
                        checkCampaignResult.Message = "The campaign is not in schedule status, hence unscheduling is not possible.";
                    }
                }

                strMessage = checkCampaignResult.Message;

            }
            catch (Exception ex)
            {
                // Reached for parsing errors, wrapped channel failures and update errors. The
                // cannotrefresh case gets a readable sentence; everything else returns the full
                // exception text.
                if (ex.ToString().ToLower().Contains("cannotrefreshcampaignexception"))
                    return "Blast does not exist or is currently being sent.";
                return ex.ToString();
            }

            return strMessage;
        }

        /// <summary>
        /// Uses the same channel handling as the status check in Execute, on a fresh channel.
        /// Failures other than communication or timeout errors become a failed result rather than
        /// an exception.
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

        /// <summary>
        /// in order to resuse the campaign, reset the value of blast Campaign Id to empty, so that next time when user schedules this campaign, it would create a fresh campaign
        /// </summary>
        /// <param name="blastGuid">the blast guid</param>
        /// <param name="service">the org service proxy</param>
        private void UpdateBlastCampaignId(Guid blastGuid, IOrganizationService service)
        {
            var resetBlastCampaignId = new Entity("m_blast");
            resetBlastCampaignId.Id = blastGuid;
            resetBlastCampaignId.Attributes["m_scheduledpending"] = false;
            resetBlastCampaignId.Attributes["m_successful"] = false;
            resetBlastCampaignId.Attributes["m_scheduledfor"] = null;
            resetBlastCampaignId.Attributes["m_campaignid"] = string.Empty;
            // Update changes only the four attributes set on this entity; other blast fields are
            // left as they are.
            service.Update(resetBlastCampaignId);
        }
    }
}
