/*
 * Deletes the matching campaign on the hosted service when an lk_mc_campaign record is deleted.
 * Execute first checks for a Delete message, an EntityReference target and a pre-image. It then
 * takes the remote campaign id from the image, reads the service base address, and calls
 * DeleteMailChimpCampaign over a new channel. Every failure after the checks ends as
 * InvalidPluginExecutionException, which in a synchronous step cancels the record delete. A record
 * with no remote id is deleted without a call.
 */
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.XRT.Resources;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Operations
{
    public class PluginDeleteMCCampaign : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            // Sets TLS 1.2 for outgoing connections in this process, so the HTTPS channel below
            // negotiates it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            EntityReference targetEntity = null;

            // Delete passes only a reference to the record, so the remote id has to come from the
            // pre-image checked below. Any other message or target type stops with an error.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference && context.MessageName.ToLower() == "delete")
            {
                targetEntity = (EntityReference)context.InputParameters["Target"];

                if (targetEntity == null || targetEntity.LogicalName.ToLower() != "lk_mc_campaign")
                {
                    tracer.Trace(Translations.ResourceInvalidEntityMessage);
                    throw new InvalidPluginExecutionException(Translations.ResourceInvalidEntityMessage);
                }

                if (!context.PreEntityImages.Contains(Constants.PreImage) || context.PreEntityImages[Constants.PreImage] == null)
                {
                    tracer.Trace(Translations.ResourceNoPreEntityImage);
                    throw new InvalidPluginExecutionException(Translations.ResourceNoPreEntityImage);
                }
            }
            else
            {
                tracer.Trace(Translations.ResourceInvalidEntityMessage);
                throw new InvalidPluginExecutionException(Translations.ResourceInvalidEntityMessage);
            }

            try
            {
                // PreEntityImage Id
                Entity preBpmCampaign = context.PreEntityImages[Constants.PreImage];

                tracer.Trace(Translations.ResourceEntityTrace);

                // With no remote id there is nothing to delete on the service, so the method
                // returns and the record delete goes on.
                if (!preBpmCampaign.Contains(ResourceMCCampaign.Id) || string.IsNullOrWhiteSpace(preBpmCampaign.GetAttributeValue<string>(ResourceMCCampaign.Id)))
                {
                    tracer.Trace(Translations.ResourceIdNoValue);
                    return;
                }

                // Get MailChimp Campaign Id - MC Campaign Id
                string mcCampaignId = preBpmCampaign.GetAttributeValue<string>(ResourceMCCampaign.Id);
                Guid bpmCampaignId = targetEntity.Id;

                // ------------------------------------------------
                // Authenticate formation
                // ------------------------------------------------

                var authenticationToken = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();

                // ------------------------------------------------
                // Use Endpoint Reference for WCF Service Endpoint
                // ------------------------------------------------  
                Result<bool> response = new Result<bool>();

                // The base address is not checked here; errors from reading it or from building
                // the endpoint fall to the outer catches.
                string svcUrl = CommonMethods.GetConfigurationEntityValue(service);
                using (ChannelFactory<IPMCService> channelFactory = CommonMethods.GetServiceEndpoint(svcUrl))
                {
                    IPMCService channel = null;
                    try
                    {
                        channel = channelFactory.CreateChannel();
                        response = channel.DeleteMailChimpCampaign(bpmCampaignId, mcCampaignId, authenticationToken);
                    }
                    catch (Exception ex)
                    {
                        response.Success = false;
                        
                        string returnMessage = string.Empty;
                        // Searches the lower-cased ToString, which includes inner exceptions and
                        // the stack trace. On a match the user sees a short connection message;
                        // otherwise the full exception text goes into the error.
                        if (ex.ToString().ToLower().Contains("unable to connect")){
                            returnMessage = "Unable to connect to MailChimp. Please check your connection.";
                        }
                        else {
                            returnMessage = ex.ToString();
                        }

                        response.Message = "Unable to delete the campaign from MailChimp Server. Exception: " + returnMessage;
                    }
                    finally
                    {
                        // Close runs even after a failure; a faulted channel is aborted instead,
                        // as closing it would throw.
                        if (channel != null)
                        {
                            CommonMethods.CloseChannel(channel);
                        }
                    }
                }

                // A null reply is reported with the resource message, and a failed reply with its
                // own message. Either way, the thrown exception reaches the first catch below and
                // is rethrown.
                if (response == null || !response.Success)
                {
                    var errorMsg = response == null ? Translations.ResourceNoWebServiceValue : response.Message;

                    tracer.Trace(errorMsg);
                    throw new InvalidPluginExecutionException(errorMsg);
                }

                tracer.Trace("PowerMailChimp for PowerBPM --\nCampaign deleted successfully in MailChimp." + response.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                tracer.Trace("PowerMailChimp for PowerBPM --\nEncountered error while deleting Campaign in MailChimp." + ex.Message);
                // Errors raised by this method are rethrown so the user sees them and the delete
                // stops. Any other exception stops it too.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped with the original kept as its inner exception, so
                // the platform still reports a plug-in error and the delete stops.
                tracer.Trace("PowerMailChimp for PowerBPM --\nEncountered error while deleting Campaign in MailChimp." + ex.Message);
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}
