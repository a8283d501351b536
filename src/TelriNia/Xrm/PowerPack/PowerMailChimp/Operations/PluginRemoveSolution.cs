/*
 * When an organization-info record for the MailChimp integration is deleted, asks the external PMC
 * service to remove the integration for this organization. Execute needs a Delete message and a
 * pre-image named pmc_orginfo_preimage. That pre-image's pmc_name must equal the fixed integration
 * name, and its pmc_externalurl must start with a fixed vendor address. RemoveSolution is then
 * called once for each of four solution names, each over its own channel. Failures are collected
 * into one message and thrown as an InvalidPluginExecutionException.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.ServiceModel;

using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using System.ServiceModel.Description;
using System.Net;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Operations
{
    public class PluginRemoveSolution : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            //Extract the tracing service for use in debugging sandboxed plug-ins.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));
            ITracingService tracer = (ITracingService)
                serviceProvider.GetService(typeof(ITracingService));

            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            //Verify that an entity object is available in the context and is the correct type for this 
            //plug-in , if not return
            if (!context.PreEntityImages.Contains("pmc_orginfo_preimage") || context.PreEntityImages["pmc_orginfo_preimage"] == null ||
                !(context.MessageName == "Delete"))
            {
                return;
            }
            

            // Reached only for a Delete with a non-null pre-image; the deleted record's logical
            // name is not checked, only the pre-image attributes below.
            Entity preEntity = context.PreEntityImages["pmc_orginfo_preimage"];

            // Both attributes must be present, because the indexer reads below would throw on a
            // missing key.
            if (!preEntity.Contains("pmc_name") || !preEntity.Contains("pmc_externalurl"))
                return;


            if (preEntity["pmc_name"].ToString() != "CRM MailChimp Integration")
                return;


            // Leading and trailing spaces in the stored URL are ignored before the prefix test; a
            // record with any other address is deleted without contacting the service.
            if (preEntity["pmc_externalurl"].ToString().Trim().StartsWith("https://crm.vendor.example"))
            {
                try
                {
                    // begin remove
                    List<string> ListNames = new List<string>();
                    ListNames.Add("PMC_CRMMailChimpSolution");
                    ListNames.Add("PowerMailChimpIntegration");
                    ListNames.Add("PowerMailChimpIntegrationPayAsYouGo");
                    ListNames.Add("PowerMailChimpIntegrationPayAsYouGoActivation");

                    //Retrieve Org Info
                    string OrgToken = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();
                    // Gets one tab-terminated entry per failed call; if it is still empty after
                    // the loop, every call succeeded.
                    string Outcome = string.Empty;
                    foreach (string solutionName in ListNames)
                    {


                        // A fresh result per iteration keeps one failure from carrying over to the
                        // next name.
                        Result<Boolean> removeSolutionResult = new Result<Boolean>();

                        using (ChannelFactory<IPMCService> channelFactory = CommonMethods.GetServiceEndpoint(
                            CommonMethods.GetConfigurationEntityValue(service)))
                        {
                            IPMCService proxy = null;
                            try
                            {
                                proxy = channelFactory.CreateChannel();
                                // The call takes only the organization token; solutionName is used
                                // solely in the failure messages below.
                                removeSolutionResult = proxy.RemoveSolution(OrgToken);
                            }
                            catch (Exception serviceException)
                            {
                                removeSolutionResult.Success = false;
                                string errorDetail = string.Empty;
                                if (serviceException.ToString().ToLower().Contains("there was no endpoint listening"))
                                {
                                    errorDetail = "The MailChimp service endpoint could not be reached.";
                                }
                                else
                                {
                                    errorDetail = serviceException.ToString();
                                }
                                removeSolutionResult.Message = "Error Occured while calling MailChimp service to remove solution: " + errorDetail;
                            }
                            finally
                            {
                                if (proxy != null)
                                {
                                    CommonMethods.CloseChannel(proxy);
                                }
                            }
                        }
                        
                        // Outcome entry
                        if (!removeSolutionResult.Success)
                        {
                            // Substring(11, 8) takes eight characters from index 11, for example
                            // "ChimpSol" from "PMC_CRMMailChimpSolution". Every listed name is at
                            // least 24 characters long, so this cannot throw.
                            tracer.Trace(solutionName.Substring(11, 8) + " removal failed.");
                            Outcome += solutionName.Substring(11, 8) + " Remov e failed with Fault: " + removeSolutionResult.Message + "\t";
                        }
                    }

                    if (!string.IsNullOrEmpty(Outcome))
                    {
                        // Thrown inside the try, so the catch below wraps it again; the caller
                        // sees the fixed prefix followed by this collected text.
                        throw new InvalidPluginExecutionException(Outcome);
                    }
                }
                catch (Exception ex)
                {
                    // The full exception text goes to the trace log, while only ex.Message reaches
                    // the user-facing exception.
                    tracer.Trace(string.Format("Error Occured while removing solution from MailChimp : {0}", ex.ToString()));
                    throw new InvalidPluginExecutionException("Error Occured while removing solution from MailChimp : " + ex.Message);
                }
            }
        }
    }
}
