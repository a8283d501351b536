/*
 * Tests whether a remote SOAP service can reach this CRM organization. It builds a token from the
 * plugin context's organization id and name and reads the host from the "env" parameter. The token
 * goes over an HTTPS BasicHttpBinding to CheckCRMConnection. An empty string means success, while
 * a reported error or any exception becomes the returned text.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    using TelriNia.Xrm.Common;
    using Microsoft.Xrm.Sdk;
    using System;
    using System.Linq;
    using TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.IO;

    public class CheckCloudConnection : POExtension
    {
        /// <summary>
        /// Executes your code via the plugin instance's Execute<> method.
        /// You may need to pass parameters in for use in your function. PowerActions allow you to do that using a string.
        /// strParams does that.
        /// </summary>
        /// <param name="strParams"></param>
        /// <param name="context"></param>
        /// <param name="service"></param>
        public override string Execute(string strParams, IServiceProvider context, IOrganizationService service)
        {
            string result = string.Empty;

            try
            {
                IPluginExecutionContext pluginExecutionContext = (IPluginExecutionContext)context.GetService(typeof(IPluginExecutionContext));
                OrgToken org_token = new OrgToken(pluginExecutionContext.OrganizationId, pluginExecutionContext.OrganizationName);


                // This check sits inside the try, so its message is returned with the PM1- prefix
                // rather than thrown.
                if (string.IsNullOrWhiteSpace(strParams))
                    throw new POExtensionException("One or more parameters were not provided");

                System.Collections.Generic.Dictionary<string, string> dictionary = strParams.Split('|').Select(s => s.Split('=')).ToDictionary(s => s[0], s => s[1]);

                string site = dictionary["env"];
              
                Uri uri = new Uri("https://" + site);
                // Transport security matches the https scheme built above.
                BasicHttpBinding myBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
                EndpointAddress myEndpoint = new EndpointAddress(uri);
                // All four timeouts are six hours, so a slow service can hold the call for a long
                // time.
                myBinding.OpenTimeout = new TimeSpan(6, 0, 0);
                myBinding.CloseTimeout = new TimeSpan(6, 0, 0);
                myBinding.ReceiveTimeout = new TimeSpan(6, 0, 0);
                myBinding.SendTimeout = new TimeSpan(6, 0, 0);

                MCIntegration2013Client proxy = new MCIntegration2013Client(myBinding, myEndpoint);
                CloudResult crmResult = proxy.CheckCRMConnection(org_token.ToTokenString());
                // The proxy is closed only on this path, and an exception in the call skips this
                // line.
                proxy.Close();


                // When no error is reported, result stays empty and that empty string is returned.
                if (crmResult.HasError)
                    return crmResult.Result;                                   
            }
            catch (Exception e)
            {
                result = "Please open a support ticket and send this message with the error: PM1-" + e.Message;
            }

            return result;
        }
    }
}
