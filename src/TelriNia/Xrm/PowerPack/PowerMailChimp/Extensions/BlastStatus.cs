/*
 * Asks a remote PowerMailChimp service for a campaign's status and, when the campaign has been
 * sent, marks the matching rch_blast record as sent. Execute parses pipe-separated key=value
 * parameters, builds an organization token from the plugin context, opens a WCF channel, calls
 * CheckMailChimpCampaignStatus and then closes or aborts the channel. The returned status selects
 * the message string that the caller receives, and only the sent status triggers
 * UpdateActiveBlast. Apart from an empty parameter string, every failure ends up as returned text
 * rather than a thrown exception.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using Org.BouncyCastle.Crypto;
    using TelriNia.Xrm.Common;
    using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns;  
    using TelriNia.Xrm.PowerPack.PowerMailChimp;
    using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
    using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using Keys = Consts.POCommonKeys;

    public class BlastStatus : POExtension
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BlastStatus" /> class.
        /// </summary>

        public BlastStatus() : base()
        {

        }
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            // This is the only check outside the try, so an empty parameter string is the one case
            // that throws to the caller.
            if (string.IsNullOrWhiteSpace(strParams))
            throw new POExtensionException($"{Keys.Param} {Keys.BlastId}={Keys.Guid}");
            Result<CampaignStatus> resultOutput = new Result<CampaignStatus>()
            {
                Success = false
            };
            try
            {
                // A pair without '=', a repeated key or a missing BlastId or BlastGuid key throws,
                // and the outer catch returns the exception text; a value that itself contains '='
                // is truncated, e.g. "a=b=c" stores "b" under "a".
                Dictionary<string, string> processConfigParam = strParams.Split('|').Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
                var blastId = processConfigParam[Keys.BlastId];
                // The Guid is parsed before BlastId is checked, so a malformed BlastGuid fails
                // even when BlastId is blank.
                var blastGuid = new Guid(processConfigParam[Keys.BlastGuid]);
                if (string.IsNullOrWhiteSpace(blastId))
                {
                        return $"{Keys.Param} {Keys.BlastId}";
                }
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                tracer.Trace("Received BlastId:" + blastId);
                OrgToken orgToken = new OrgToken(context.OrganizationId, context.OrganizationName);

                IPMCService proxyChannel = null;
                ICommunicationObject communicationObject = null;
                try
                {
                    ChannelFactory<IPMCService> factory = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                    proxyChannel = factory.CreateChannel();
                    communicationObject = proxyChannel as ICommunicationObject;
                    tracer.Trace("Calling PMC Post Request");
                    // The organization token is sent as a string with each status request.
                    resultOutput = proxyChannel.CheckMailChimpCampaignStatus(blastId,  orgToken.ToTokenString());
                    communicationObject.Close();
                }
                catch (CommunicationException cex)
                {
                    // A faulted channel is aborted. The wrapping exception is still caught by the
                    // outer handler, whose text becomes the return value.
                    communicationObject?.Abort();
                    throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException("Service Abort", cex);
                }
                catch (TimeoutException tex)
                {
                    communicationObject?.Close();
                    throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException("Operation to Fetch Audience takes too long, or request timed out", tex);
                }
                catch (Exception exp)
                {
                    // Other errors do not throw. The message is stored and Success stays false, so
                    // the status branches are skipped and this message is returned.
                    resultOutput.Success = false;
                    string errorMsg = string.Empty;
                    // Any exception text that contains "serviceerror", in any letter case, is
                    // replaced with a fixed configuration message.
                    if (exp.ToString().ToLower().Contains("serviceerror"))
                    {
                        errorMsg = $"Missing baseApiurl parameter in configuration";
                    }
                    else
                        errorMsg = exp.ToString();
                    resultOutput.Message = $"Error in querying the Status of PowerMailChimp Campaign, Error Message: {errorMsg}";
                    communicationObject?.Close();
                }
                finally
                {
                    // Any channel that was not closed cleanly, including one whose Close call
                    // failed, is aborted here.
                    if (communicationObject != null && communicationObject.State != CommunicationState.Closed)
                    {
                        communicationObject.Abort();
                    }
                }

                // When Success is false, the Message supplied by the service or by the catch above
                // is returned unchanged.
                if (resultOutput.Success)
                {
                    tracer.Trace("Success: True");
                    // Only a sent campaign changes CRM data; the paused, scheduled and unexpected
                    // statuses only replace the message.
                    if(resultOutput.Data == CampaignStatus.sent)
                    { 
                        tracer.Trace("Blast Sent Returned");
                        UpdateActiveBlast(blastGuid,service);
                        resultOutput.Message = $"SentBlast Received";
                    }
                    else if(resultOutput.Data == CampaignStatus.paused)
                    {
                        tracer.Trace("PausedBlast Returned" + resultOutput.Message);
                        resultOutput.Message = $"PausedBlast Received";
                    }
                    else if (resultOutput.Data == CampaignStatus.schedule)
                    {
                        tracer.Trace("Blast Schedule Queued"+ resultOutput.Message);
                        resultOutput.Message = $"Blast Schedule Queued Received";
                    }
                       else
                    {
                        tracer.Trace("Unexpected Status Received"+ resultOutput.Message);
                        resultOutput.Message = "Unexpected Status Received";
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.ToString().ToLower().Contains("serviceerror"))
                {
                    return $"Missing baseApiurl parameter in configuration";
                }
                return ex.ToString();
            }
            return resultOutput.Message;
        }

        /// <summary>
        /// Writes exactly five attributes to the rch_blast record identified by blastGuid. It sets
        /// send-now to true, stops polling, stamps the sent time in UTC, and clears both the
        /// send-now time and the sent status.
        /// </summary>
        private void UpdateActiveBlast(Guid blastGuid, IOrganizationService service)
        {
                Entity entBlast = new Entity("rch_blast");
                entBlast.Id = blastGuid;
                entBlast.Attributes["rch_blast_sendnow"] = true;
                entBlast.Attributes["rch_blast_startpolling"] = false;                
                entBlast.Attributes["rch_blast_sent_datetime_dts"] = DateTime.UtcNow;
                entBlast.Attributes["rch_blast_sendnow_datetime_dts"] = null;
                entBlast.Attributes["rch_blast_sent_status"] = string.Empty;
                service.Update(entBlast);
            }
    }
}
