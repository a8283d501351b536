/*
 * Declares the WCF contract of the cloud integration service and the data contract of its
 * connection-check answer. Each operation's SOAP action joins the contract namespace, the
 * interface name and the method name with slashes, and its reply action adds Response. WCF matches
 * messages by these strings, so client and service must agree on them exactly. Five operations
 * return nothing, and CheckCRMConnection returns a CloudResult.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud
{
    /// <summary>
    /// ConfigurationName is the key WCF uses to find this contract's endpoint in application
    /// configuration; being a literal, it keeps the old name if the interface is renamed or moved.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://tempuri.org/", ConfigurationName = "TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud.IMCIntegration2013")]
    public interface IMCIntegration2013
    {
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IMCIntegration2013/CheckCRMConnection", ReplyAction = "http://tempuri.org/IMCIntegration2013/CheckCRMConnectionResponse")]
        CloudResult CheckCRMConnection(string token);

        /// <summary>
        /// Parameters travel as body elements named after the C# parameters, so renaming one
        /// changes the message even though callers that pass arguments by position still compile.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IMCIntegration2013/SynchronizeAndScheduleCampaign", ReplyAction = "http://tempuri.org/IMCIntegration2013/SynchronizeAndScheduleCampaignResponse")]
        void SynchronizeAndScheduleCampaign(string appKey, Guid campaignId, Guid[] memberIds, bool isScheduled, DateTime scheduledDateTimeUtc, DateTime scheduledDate, string callbackUrl, string credentials);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IMCIntegration2013/SynchronizeAndSendCampaign", ReplyAction = "http://tempuri.org/IMCIntegration2013/SynchronizeAndSendCampaignResponse")]
        void SynchronizeAndSendCampaign(string campaignId, Guid crmInstanceId, Guid[] memberIds, bool isScheduled, string credentials);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IMCIntegration2013/SynchronizeMarketingList", ReplyAction = "http://tempuri.org/IMCIntegration2013/SynchronizeMarketingListResponse")]
        void SynchronizeMarketingList(Guid contactId, string credentials);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IMCIntegration2013/SynchronizeBlastStatistics", ReplyAction = "http://tempuri.org/IMCIntegration2013/SynchronizeBlastStatisticsResponse")]
        void SynchronizeBlastStatistics(Guid blastId, string credentials);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IMCIntegration2013/UpdateStaticsToAzure", ReplyAction = "http://tempuri.org/IMCIntegration2013/UpdateStaticsToAzureResponse")]
        void UpdateStaticsToAzure(string statisticsData, string credentials);
    }

    /// <summary>The answer of the cloud service's connection check: HasError, and the message in Result.</summary>
    [DataContract]
    public class CloudResult
    {
        /// <summary>
        /// With no Name given, both members go on the wire under their property names, so renaming
        /// a property breaks the exchange with the service.
        /// </summary>
        [DataMember]
        public bool HasError { get; set; }

        [DataMember]
        public string Result { get; set; }
    }
}
