/*
 * Uploads old blast statistics for an account to the cloud service. After parsing
 * "accountId=…|blastOldStaticsData=…" it skips blank account ids. It then asks the service to
 * check the CRM connection and stops with the service's own Result text when that reports an
 * error. Only after a clean check does it call UpdateStaticsToAzure and report
 * "Success-OldBlastsToAzure". Both calls go to the base URL plus the account id and carry the same
 * org token string. Nothing here catches exceptions, so parse and service failures propagate to
 * the caller.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud;
using TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.SyncOldBlasts
{
    public class SyncOldBlastsToAzure : POExtension
    {
      
        //Constructor
        public SyncOldBlastsToAzure()
        {
            
        }


        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService orgService)
        {
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("Invalid parameters. e.g. accountId=<account id>|blastOldStaticsData=<Old Statics xml data>");

            // Data holding '|' or '=' does not arrive intact: '|' starts a new pair and '=' cuts
            // the value short.
            var paramarray = strParams.Split('|').Select(a => a.Split('=')).ToDictionary(b => b[0], b => b[1]);
            var accountId = paramarray["accountId"];

            if (string.IsNullOrWhiteSpace(accountId))
                return "Skip- Account is not integrated with MC";

            // A missing key throws KeyNotFoundException, which propagates since there is no catch.
            var blastOldStaticsData = paramarray["blastOldStaticsData"];


            var pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            OrgToken orgToken = new OrgToken(pluginContext.OrganizationId, pluginContext.OrganizationName);
            // The account id is the value appended to the service URL inside CheckCRMConnection.
            string check = CheckCRMConnection(accountId, orgToken);

            if (!string.IsNullOrWhiteSpace(check))
                return check;

            SyncBlastOldToAzure(accountId, blastOldStaticsData, orgToken.ToTokenString());

            return "Success-OldBlastsToAzure";
        }


        private string CheckCRMConnection(string accountId, OrgToken orgToken)
        {
            var remoteAddress = new Uri(Constants.CloudServiceBaseURL + accountId);
            var httpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            // Unlike SyncMarketingList, this endpoint is given no SPN identity.
            var endpoint = new EndpointAddress(remoteAddress);
            httpBinding.OpenTimeout = new TimeSpan(6, 0, 0);
            httpBinding.CloseTimeout = new TimeSpan(6, 0, 0);
            httpBinding.ReceiveTimeout = new TimeSpan(6, 0, 0);
            httpBinding.SendTimeout = new TimeSpan(6, 0, 0);
            var client = new MCIntegration2013Client(httpBinding, endpoint);

            var connectionState = client.CheckCRMConnection(orgToken.ToTokenString());
            // A reply with HasError set hands its Result text back as Execute's result; otherwise
            // an empty string lets the upload proceed.
            if (connectionState.HasError)
                return connectionState.Result;

            return string.Empty;
        }


        /// <summary>
        /// The account id forms the URL suffix, and the statistics data is what gets uploaded.
        /// </summary>
        private string SyncBlastOldToAzure(string accountId, string blastOldStaticsData, string token)
        {
            var httpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            var endpoint = new EndpointAddress(new Uri(Constants.CloudServiceBaseURL + accountId));
            // The upload uses two-hour timeouts, against six hours for the connection check.
            httpBinding.OpenTimeout = new TimeSpan(2, 0, 0);
            httpBinding.CloseTimeout = new TimeSpan(2, 0, 0);
            httpBinding.ReceiveTimeout = new TimeSpan(2, 0, 0);
            httpBinding.SendTimeout = new TimeSpan(2, 0, 0);
            var client = new MCIntegration2013Client(httpBinding, endpoint);


            client.UpdateStaticsToAzure(blastOldStaticsData, token);
            // The return value is always empty and Execute does not read it, so an upload failure
            // shows only as an exception.
            return string.Empty;
        }

    }
}
