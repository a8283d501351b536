/*
 * Handles a request to synchronize a blast's statistics and reports the outcome as a text message.
 * Execute parses pipe-separated key=value parameters and requires a MailChimp application record
 * in the organization. It then builds a token from the executing organization, asks the cloud
 * service to confirm the connection and, only if that reports no error, calls the cloud service to
 * synchronize. Both cloud calls use the same action value as the endpoint path.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.SyncBlast
{
    public class BlastStatistics : POExtension
    {
        /// <summary>
        /// Requests the cloud service to synchronize the statistics of a blast.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService orgService)
        {
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("strParams cannot be empty");

            string[] parameters = strParams.Split('|');
            // Each pair is split on '=', so "instanceId=a|blastId=b|action=c" gives three entries.
            // A value containing '=' keeps only the text before its second '='. A pair without '='
            // or a repeated key throws here, outside the try, so the exception reaches the caller.
            var dicParams = parameters.Select(s => s.Split('=')).ToDictionary(s => s[0], s => s[1]);

            // A missing key throws KeyNotFoundException rather than returning a message, because
            // this lookup is outside the try.
            string instanceId = dicParams["instanceId"];

            if (string.IsNullOrWhiteSpace(instanceId))
                return "Please activate your organization with a valid token before synchronizing Blast reports.";

            // The blast id must parse as a Guid. A malformed value throws FormatException to the
            // caller.
            Guid blastId = new Guid(dicParams["blastId"]);
            string action = dicParams["action"];

            // Inside this block every exception, including those thrown by CheckConnection and the
            // cloud client, is turned into its message and returned as the result.
            try
            {
                // Need to check connection before running the full report
                CheckConnection(orgService);

                var context = (IPluginExecutionContext) serviceProvider.GetService(typeof (IPluginExecutionContext));
                // The token identifies this organization to the cloud service and is sent with
                // both cloud calls.
                string token = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();

                string result = CheckCloudConnection(action, token);

                // A non-empty result is the cloud service's error text, so synchronization is
                // skipped and that text is returned.
                if (!string.IsNullOrWhiteSpace(result)) return result;

                ExecuteSynchronize(blastId, action, token);
                return "File has been saved successfully."; //Default Response
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns as soon as a record has plugin type "csonline". A "crmonline" record is only
        /// remembered. Throws if there are no records or neither type is present.
        /// </summary>
        private string CheckConnection(IOrganizationService orgService)
        {
            var query = new QueryExpression {EntityName = "mailchimp_application"};
            query.ColumnSet.AddColumns("po_plugintype", "po_name");
            EntityCollection col = orgService.RetrieveMultiple(query);

            if (col == null || col.Entities.Count.Equals(0))
                throw new Exception("This organization is not associated with a MailChimp List. You can only generate reports for organizations associated with a MailChimp account.");

            string appName = string.Empty;
            foreach (Entity ent in col.Entities)
            {
                if (ent.GetAttributeValue<string>("po_plugintype").ToLower() == "csonline")
                    return ent.GetAttributeValue<string>("po_name"); //If CS then, process will run

                //Else if CRM online then capture Application name 
                if (ent.GetAttributeValue<string>("po_plugintype").ToLower() == "crmonline")
                    appName = ent.GetAttributeValue<string>("po_name");
            }

            if (string.IsNullOrWhiteSpace(appName))
                throw new Exception("This organization is not associated wit a valid MailChimp application instance to pull reports. This organization may not have a valid MailChimp connector installed.");

            return string.Empty;
        }

        private string CheckCloudConnection(string path, string strCRMAccessToken)
        {
            string strCloudURI = "https://cloud.example/";
            Uri uri = new Uri(strCloudURI + path);

            // Transport security means the endpoint must use HTTPS. All four timeouts are set to
            // six hours so long cloud operations are not cut off.
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            var endpoint = new EndpointAddress(uri);
            binding.OpenTimeout = TimeSpan.FromHours(6);
            binding.CloseTimeout = TimeSpan.FromHours(6);
            binding.ReceiveTimeout = TimeSpan.FromHours(6);
            binding.SendTimeout = TimeSpan.FromHours(6);

            var client = new MCIntegration2013Client(binding, endpoint);

            CloudResult connResponse = client.CheckCRMConnection(strCRMAccessToken);
            client.Close();
            if (connResponse.HasError)
                return connResponse.Result; //Return Error message else process will continue.

            return string.Empty; //Default response if everything checks out.
        }

        /// <summary>
        /// Uses the same binding settings as CheckCloudConnection. The call's response is not read,
        /// so success is assumed unless the client throws, and that exception is caught in Execute.
        /// </summary>
        private void ExecuteSynchronize(Guid blastId, string path, string strCRMAccessToken)
        {
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            string strCloudURI = "https://cloud.example/";
            var endpoint = new EndpointAddress(new Uri(strCloudURI + path));
            binding.OpenTimeout = TimeSpan.FromHours(6);
            binding.CloseTimeout = TimeSpan.FromHours(6);
            binding.ReceiveTimeout = TimeSpan.FromHours(6);
            binding.SendTimeout = TimeSpan.FromHours(6);

            var client = new MCIntegration2013Client(binding, endpoint);
            client.SynchronizeBlastStatistics(blastId, strCRMAccessToken);
            client.Close();
        }
    }
}
