/*
 * Registers this organization's CRM address with the external PMC service when a pmc_orginfo
 * record named "local" or "online" is created or updated. The name comes from the Target or, when
 * absent, the pre-image, and it decides the roles of two URLs. For local, the service endpoint
 * comes from the configuration record and the record's pmc_externalurl is sent. For online, the
 * record's URL becomes the endpoint and the client CRM URL setting is sent.
 * AddUpdateStaggingOrgInfo is then called with the org token, and a failed result or any exception
 * is rethrown as InvalidPluginExecutionException.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Net;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Operations
{
    public class PluginSetPMCOrgInfoInStaging : IPlugin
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
            Entity entOrgInfo = null;
            //Verify that an entity object is available in the context and is the correct type for this 
            //plug-in , if not return

            if (!context.InputParameters.Contains("Target") || !(context.InputParameters["Target"] is Entity))
            {
                tracer.Trace("Target is not a valid Entity object");
                return;
            }
            entOrgInfo = (Entity)context.InputParameters["Target"];
            // The record must be pmc_orginfo. An Update that does not include pmc_name takes it
            // from the pre-image.
            if (entOrgInfo == null || !(entOrgInfo.LogicalName.ToLower() == "pmc_orginfo"))
            {
                tracer.Trace("The entity does not equal Organisation Info.");
                return;
            }
            try
            {
                string curName = entOrgInfo.GetAttributeValue<string>("pmc_name");
                if (string.IsNullOrWhiteSpace(curName) && context.PreEntityImages.Contains("pmc_orginfo_preimage"))
                    curName = context.PreEntityImages["pmc_orginfo_preimage"].GetAttributeValue<string>("pmc_name");
                if(string.IsNullOrWhiteSpace(curName))
                {
                    return;
                }
                // Lower-casing makes the local/online match case-insensitive, so "Online" behaves
                // like "online".
                curName = curName.ToLower();

                string OrgToken = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();

                // Read from the Target only, with no pre-image fallback. An Update that leaves
                // pmc_externalurl unchanged yields null here; both branches below then leave a URL
                // empty, and the method returns before any call.
                string externalURL = entOrgInfo.GetAttributeValue<string>("pmc_externalurl");
                // offline - local
                if (curName.Equals("local") || curName.Equals("online"))
                {
                    //Set base CRM Url
                    CommonMethods.SetBaseCrmUrlSetting(serviceProvider);
                    // SetBaseCrmUrlSetting above has already run for any message by this point;
                    // only the service call is limited to Create and Update.
                    if ((context.MessageName.ToLower() == "update") || (context.MessageName.ToLower() == "create"))
                    {
                        tracer.Trace(
                            string.Format("MC Name= {0}, URL={1}, msg={2}", curName, externalURL, context.MessageName));
                        string BaseMCPMCUrl = string.Empty;
                        string ExternalUrl = string.Empty;

                        //If its local then use local url for time being.
                        if (curName.Equals("local"))
                        {
                            if (!string.IsNullOrWhiteSpace(externalURL))
                            {

                                // For local, the channel goes to the configured service address,
                                // and the record's own URL is the value that gets registered.
                                BaseMCPMCUrl = CommonMethods.GetConfigurationEntityValue(service);
                                
                                ExternalUrl = externalURL;

                                tracer.Trace(
                                    string.Format("ExternalUrl = {0}, BaseMCPMCUrl={1}", ExternalUrl, BaseMCPMCUrl));
                            }
                        }

                        //if its online then set online url and client url
                        if (curName.Equals("online"))
                        {
                            if (!string.IsNullOrWhiteSpace(externalURL))
                            {
                                tracer.Trace(
                                    string.Format("externalURL = {0}, BaseMCPMCUrl={1}", ExternalUrl, BaseMCPMCUrl));
                            
                                // For online the roles swap: the record's URL becomes the channel
                                // endpoint, and the CRM URL from settings is the value that gets
                                // registered.
                                ExternalUrl = CommonMethods.GetClientCrmUrlSetting(service);
                                BaseMCPMCUrl = externalURL;
                            
                            }
                        }

                        // Both values are needed, one as the channel address and one as the URL to
                        // register. Example: name "online" with a non-empty pmc_externalurl but an
                        // empty client CRM URL setting returns here without calling the service.
                        if (string.IsNullOrWhiteSpace(ExternalUrl) || string.IsNullOrWhiteSpace(BaseMCPMCUrl))
                            return;
                        
                        tracer.Trace(string.Format("ExternalUrl-> {0} , BaseMCPMCUrl-> {1}",ExternalUrl,BaseMCPMCUrl));
                        Result<string> AddUpdateOrgInfoResult = new Result<string>();
                        
                        using (ChannelFactory<IPMCService> channelFactory = CommonMethods.GetServiceEndpoint(BaseMCPMCUrl))
                        {
                            IPMCService proxy = null;
                            try
                            {
                                proxy = channelFactory.CreateChannel();
                                // Only the external URL and the token are sent; the channel goes to BaseMCPMCUrl.
                                AddUpdateOrgInfoResult = proxy.AddUpdateStaggingOrgInfo(ExternalUrl, OrgToken);
                            }
                            finally
                            {
                                // There is no catch at this level; exceptions from the call reach
                                // the outer handlers after the channel is closed.
                                if (proxy != null)
                                {
                                    CommonMethods.CloseChannel(proxy);
                                }
                            }
                        }
                        
                        if (AddUpdateOrgInfoResult == null || AddUpdateOrgInfoResult.Success != true)
                        {
                            tracer.Trace("Error Occured while adding/updating solution's OrgInfo In MailChimp: " + (AddUpdateOrgInfoResult == null ? string.Empty : AddUpdateOrgInfoResult.Message));
                                                        
                            // This exception is raised inside the outer try, so the generic catch
                            // below rewraps it as the inner exception of a new one.
                            throw new InvalidPluginExecutionException("Error Occured while adding/updating solution's OrgInfo In MailChimp: " + (AddUpdateOrgInfoResult == null ? string.Empty : AddUpdateOrgInfoResult.Message));
                        }

                        return;
                    }
                }
                else
                {
                    tracer.Trace("Update is not necessary for given entity");
                    return;
                }

                // Reached only when the name is local or online but the message is neither Create
                // nor Update; every other path returns or throws first.
                tracer.Trace("Process Exiting.");
            }
            catch (ArgumentNullException inv)
            {
                // Any ArgumentNullException raised in the block is reported with this fixed text
                // and kept as the inner exception.
                throw new InvalidPluginExecutionException("Exceptioin pmc_orginfo preimage is null :(", inv);
            }
            catch(Exception ex)
            {
                // A failed host-name lookup is detected by its message text and turned into setup
                // guidance; every other exception, including the failure thrown above, is wrapped
                // with a generic message.
                if ( ex.Message.ToLower().Contains("the remote name could not be resolved")){
                    throw new InvalidPluginExecutionException("CRM Server to Apps Vendor intergration may not be configured correctly. Please visit https://pmc.vendor.example/#/connection to setup OrgInfo again.", ex);
                }
                else
                    throw new InvalidPluginExecutionException("Inner exception" , ex);
            }

            
        }


    }


}
