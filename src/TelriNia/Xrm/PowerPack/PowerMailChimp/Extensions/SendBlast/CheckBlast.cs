/*
 * Checks a campaign's status through a remote service and returns the outcome as a string. Execute
 * parses the pipe-separated parameters, builds an organization token from the plugin context, and
 * opens a service channel to call the status check. Certain status values are turned into
 * failures, and a "schedule" status triggers an unschedule call whose result replaces the check
 * result. The method returns "true" on success or a message on failure, and any exception after
 * the first check becomes returned text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.SendBlast
{
    public class CheckBlast : POExtension
    {
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {

            // This check sits outside the try block, so empty input is the one case that throws to
            // the caller instead of being returned as text.
            if (String.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("No MailChimp campaing supplied to check");
            try
            {
                IPluginExecutionContext Context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                ITracingService Tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                Tracer.Trace("Start>>CheckMailChimpCampaignStatus");

                // The same token goes with every service call below, tying each request to the
                // calling organization.
                string orgTokenStr = new OrgToken(Context.OrganizationId, Context.OrganizationName).ToTokenString();

                // For example, "MailChimpCampaingId=abc|x=1" yields {MailChimpCampaingId: abc, x:
                // 1}. A pair without '=' or a repeated key throws, and the outer catch returns
                // that as text.
                Dictionary<string, string> dictionaryInput = strParams.Split('|').Select(x => x.Split('=')).ToDictionary(halves => halves[0], halves => halves[1]);
                // The key is looked up with this exact spelling. If it is absent, the lookup
                // throws and the outer catch returns the exception text.
                var mailChimpCampaignId = dictionaryInput["MailChimpCampaingId"];

                Tracer.Trace("MailChimpCampaingId:" + mailChimpCampaignId);
                if (String.IsNullOrWhiteSpace(mailChimpCampaignId))
                {
                    Tracer.Trace("No MailChimpCampaignId provided to check");
                    return "No MailChimpCampaignId provided to check";
                }

                dynamic result = null;
                System.ServiceModel.ICommunicationObject channel = null;
                Services.IPMCService proxy = null;
                try
                {
                    var factory = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                    Tracer.Trace("After GetChannelFactoryCallMCP");
                    proxy = factory.CreateChannel();

                    channel = (System.ServiceModel.ICommunicationObject)proxy;

                    result = proxy.CheckMailChimpCampaignStatus(mailChimpCampaignId, orgTokenStr);

                    Tracer.Trace("After proxy");
                    // The result is dynamic, so Success, Data and Message are resolved at run
                    // time. Only a successful check has its status inspected.
                    if (result != null && result.Success)
                    {
                        if (result.Data.ToString() == "status-placeholder-1")
                        {
                            result.Success = false;
                            result.Message = "reason-placeholder-1";
                        }
                        else if (result.Data.ToString() == "status-placeholder-2")
                        {
                            result.Success = false;
                            result.Message = "reason-placeholder-2";
                        }
                        else if (result.Data.ToString() == "schedule")
                        {
                            Tracer.Trace("Campaign may be in state scheduled. Unscheduling");
                            // The unschedule result becomes the final result, so its Success and
                            // Message decide the returned string.
                            result = proxy.UnscheduleMailChimpCampaign(mailChimpCampaignId, orgTokenStr);
                        }
                   }

                    channel.Close();
                }
                catch (System.ServiceModel.CommunicationException e)
                {
                    channel?.Abort();
                     // The outer catch catches this exception too, so callers receive its text
                     // rather than the exception itself.
                     throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException("A communication error occurred while trying to disptach to the pmc service.", e);
                }
                catch (System.TimeoutException e)
                {
                    channel?.Close();
                   throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException("The pmc service did not respond inside the alloted timeframe.", e);
  
                }
                catch (System.Exception e)
                {
                    // Other failures become a failed result instead of propagating. A verification
                    // failure is reduced to a short reason, and anything else keeps the full
                    // exception text.
                    result = new Models.Result<bool> { Success = false };

                    string reason = String.Empty;
                    if (e.ToString().ToLower().Contains("verification failed"))
                    {
                        reason = "verification failed";
                    }
                    else
                    {
                        reason = e.ToString();
                    }                    

                    result.Message = "internal error: " + reason;
                    channel?.Close();
                    Tracer.Trace(string.Format("Disptach to PMC Timeout Exception: {0}", result.Message));
                }
                finally
                {
                    // This aborts a channel left open on any path, for example when Close itself
                    // threw.
                    if (channel != null && channel.State != System.ServiceModel.CommunicationState.Closed)
                    {
                        channel.Abort();
                    }
                }


                // A successful result gives "true"; any failure gives its message.
                if (result.Success) return "true";
                return result.Message;
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }
    
}
}
