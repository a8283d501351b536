/*
 * Exposes the cloud integration contract through a WCF ClientBase, whose six operation methods
 * each pass their arguments unchanged to the channel and return what it returns. The constructor
 * sends the endpoint address through Redirect before the base class sees it, so the channel talks
 * to whatever address Redirect yields.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud
{
    /// <summary>
    /// The client of the cloud integration service. The environment variable PMC_CLOUD_ROOT, when set, replaces the
    /// scheme, host and port of every address the callers build (a stand-in on this machine); unset, the address
    /// stays as it is.
    /// </summary>
    public class MCIntegration2013Client : System.ServiceModel.ClientBase<IMCIntegration2013>, IMCIntegration2013
    {
        /// <summary>
        /// Redirect runs within the base-constructor call, before any channel exists, so the
        /// address is fixed for the client's lifetime and a changed variable only affects new
        /// clients.
        /// </summary>
        public MCIntegration2013Client(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, Redirect(remoteAddress))
        {
        }

        private static System.ServiceModel.EndpointAddress Redirect(System.ServiceModel.EndpointAddress remoteAddress)
        {
            string root = Environment.GetEnvironmentVariable("PMC_CLOUD_ROOT");
            if (string.IsNullOrWhiteSpace(root)) return remoteAddress;
            // Only the path and query of the given address survive, and a path in the root is lost
            // because PathAndQuery starts with a slash: a root with path /x and an address whose
            // path and query are /abc?k=1 give the root's scheme, host and port followed by
            // /abc?k=1. The identity is kept; a root that is not an absolute URI makes the Uri
            // constructor throw.
            return new System.ServiceModel.EndpointAddress(new Uri(new Uri(root), remoteAddress.Uri.PathAndQuery), remoteAddress.Identity);
        }

        public CloudResult CheckCRMConnection(string token)
        {
            return base.Channel.CheckCRMConnection(token);
        }

        public void SynchronizeAndScheduleCampaign(string appKey, Guid campaignId, Guid[] memberIds, bool isScheduled, DateTime scheduledDateTimeUtc, DateTime scheduledDate, string callbackUrl, string credentials)
        {
            base.Channel.SynchronizeAndScheduleCampaign(appKey, campaignId, memberIds, isScheduled, scheduledDateTimeUtc, scheduledDate, callbackUrl, credentials);
        }

        public void SynchronizeAndSendCampaign(string campaignId, Guid crmInstanceId, Guid[] memberIds, bool isScheduled, string credentials)
        {
            base.Channel.SynchronizeAndSendCampaign(campaignId, crmInstanceId, memberIds, isScheduled, credentials);
        }

        public void SynchronizeMarketingList(Guid contactId, string credentials)
        {
            base.Channel.SynchronizeMarketingList(contactId, credentials);
        }

        public void SynchronizeBlastStatistics(Guid blastId, string credentials)
        {
            base.Channel.SynchronizeBlastStatistics(blastId, credentials);
        }

        public void UpdateStaticsToAzure(string statisticsData, string credentials)
        {
            base.Channel.UpdateStaticsToAzure(statisticsData, credentials);
        }
    }
}
