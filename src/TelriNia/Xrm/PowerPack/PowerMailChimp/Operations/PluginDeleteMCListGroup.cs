/*
 * Deletes an interest on the hosted service when a telrinia_bpm_interest record is deleted, using
 * the remote id and category id kept in the pre-image. It follows the same channel pattern as the
 * campaign delete but is more lenient. A wrong message or entity, missing or blank ids,
 * organization faults and unexpected exceptions are traced or ignored, and the record delete goes
 * on. Only InvalidPluginExecutionException, raised for a failed or null reply or by the setting
 * read, is rethrown and stops the delete.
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
    public class PluginDeleteMCListGroup : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            EntityReference targetEntity = null;

            // Unlike the campaign delete, a wrong message or target returns without an error, so
            // the record delete proceeds.
            if (!context.InputParameters.Contains("Target") || !(context.InputParameters["Target"] is EntityReference) || context.MessageName.ToLower() != "delete")
            {
                tracer.Trace(Translations.ResourceInvalidEntityMessage);
                return;
            }

            targetEntity = (EntityReference)context.InputParameters["Target"];

            if (targetEntity == null || targetEntity.LogicalName.ToLower() != "telrinia_bpm_interest")
            {
                tracer.Trace(Translations.ResourceInvalidEntity);
                return;
            }

            try
            {
                tracer.Trace(Translations.ResourceEntityTrace);
                // The image is read through the indexer with no prior check, so a step registered
                // without it throws here, and the last catch only traces that.
                Entity preBpmInterest = context.PreEntityImages[Constants.PreImage];

                // The call needs both ids. A record lacking either column returns silently, while
                // one with blank values is traced first.
                if (!preBpmInterest.Contains("telrinia_remoteid") || !preBpmInterest.Contains("telrinia_categoryid"))
                {
                    return;
                }

                string mcInterestId = preBpmInterest.GetAttributeValue<string>("telrinia_remoteid");
                string mcCategoryId = preBpmInterest.GetAttributeValue<string>("telrinia_categoryid");

                if (string.IsNullOrWhiteSpace(mcInterestId) || string.IsNullOrWhiteSpace(mcCategoryId))
                {
                    tracer.Trace(Translations.ResourceHaveNoValue);
                    return;
                }

                var authenticationToken = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();

                Result<bool> response = new Result<bool>();

                string svcUrl = CommonMethods.GetConfigurationEntityValue(service);
                using (ChannelFactory<IPMCService> channelFactory = CommonMethods.GetServiceEndpoint(svcUrl))
                {
                    IPMCService channel = null;
                    try
                    {
                        channel = channelFactory.CreateChannel();
                        // The category id is passed first and the interest id second, the reverse
                        // of the order they were read in.
                        response = channel.DeleteMailChimpInterest(mcCategoryId, mcInterestId, authenticationToken);
                    }
                    catch (Exception ex)
                    {
                        response.Success = false;
                        
                        string messageDisplay = string.Empty;
                        if (ex.ToString().ToLower().Contains("unable to connect")){
                            messageDisplay = "Unable to connect to MailChimp. Please check your connection.";
                        }
                        else {
                            messageDisplay = ex.ToString();
                        }

                        response.Message = "Unable to delete the interest from MailChimp Server. Exception: " + messageDisplay;
                    }
                    finally
                    {
                        if (channel != null)
                        {
                            CommonMethods.CloseChannel(channel);
                        }
                    }
                }

                // This exception goes to the InvalidPluginExecutionException catch, which rethrows
                // it. A failed remote delete is therefore the case here that stops the record
                // delete.
                if (response == null || !response.Success)
                {
                    var errorMsg = response == null ? Translations.ResourceNoWebServiceValue : response.Message;

                    tracer.Trace(errorMsg);
                    throw new InvalidPluginExecutionException(errorMsg);
                }

                tracer.Trace("PowerMailChimp for PowerBPM --\nInterest deleted successfully in MailChimp." + response.Message);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                tracer.Trace(Translations.ResourceFaultException + ex.Detail.ToString());
            }
            catch (InvalidPluginExecutionException ex)
            {
                tracer.Trace("PowerMailChimp for PowerBPM --\nEncountered error while deleting Interest in MailChimp." + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected errors, including a missing pre-image, are only traced, and the
                // record delete goes on.
                tracer.Trace("PowerMailChimp for PowerBPM --\nEncountered error while deleting Interest in MailChimp." + ex.Message);
            }
        }
    }
}
