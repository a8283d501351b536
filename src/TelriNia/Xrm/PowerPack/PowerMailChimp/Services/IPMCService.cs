/*
 * Declares two WCF service contracts: ICredentialService, with one operation that checks CRM
 * sign-in details from an OrgInfo, and IPMCService, which exposes MailChimp account, campaign,
 * list, merge field, interest, folder and template operations. Each operation returns a Result<T>
 * that wraps its payload type, such as Result<Campaign> or Result<bool>. In IPMCService, every
 * operation except CheckCRMConnection takes a string named token. Because [OperationContract]
 * derives each SOAP action from the method name by default, renaming a method breaks existing
 * clients.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Services
{
    using TelriNia.Xrm.PowerPack.MailChimpAPIV3;
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;
    using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
    using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns;
    using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Folders;
    

    [ServiceContract]
    public interface ICredentialService
    {
        [OperationContract]
        Result<string> TestCrmUsernameAndPassword(PowerMailChimp.Models.OrgInfo orgInfo);
    }

    /// <summary>
    /// Operation names must stay unique within this contract, since WCF does not allow two
    /// operations with the same name; variants therefore get distinct names, as the typed and
    /// sorted template retrievals do.
    /// </summary>
    [ServiceContract]
    public interface IPMCService
    {
        [OperationContract]
        Result<Account> RetrieveMailChimpAccountDetails(string token);

        /// <summary>
        /// The seven bool flags, sentRequired through complaintsRequired, are positional arguments
        /// of one type, so a caller that swaps two still compiles; keep their order matched with
        /// UpdateCampaign's.
        /// </summary>
        [OperationContract]
        Result<CampaignContent> CreateCampaign(Guid blastId, bool sentRequired, bool softBouncesRequired,
            bool hardBouncesRequired, bool opensRequired, bool clicksRequired, bool unsubscribedRequired,
            bool complaintsRequired, Campaign campaign, List<string> marketingListNames, CampaignContent campaignContent,
            string timeZoneId, string token);
            
        /// <summary>
        /// Takes the same flags and inputs as CreateCampaign except timeZoneId.
        /// </summary>
        [OperationContract]
        Result<CampaignContent> UpdateCampaign(Guid blastId, bool sentRequired, bool softBouncesRequired,
            bool hardBouncesRequired, bool opensRequired, bool clicksRequired, bool unsubscribedRequired,
            bool complaintsRequired, Campaign campaign, List<string> marketingListNames, CampaignContent campaignContent, string token);

        [OperationContract]
        Result<CampaignCheckList> RetrieveCampaignCheckList(string campaignId, string token);

        /// <summary>
        /// Takes campaignId before blastId, the reverse of SyncAndScheduleCampaign; marketing list
        /// ids arrive split into those requiring syncing and those already syncing.
        /// </summary>
        [OperationContract]
        Result<string> SyncAndSendCampaign(string campaignId, Guid blastId,
            List<Guid> mktListsRequireSyncing, List<Guid> mktListsAlreadySyncing, bool isScheduledAlready, string token);

        [OperationContract]
        Result<string> SyncMarketingList(Guid marketingListId, string token);

        /// <summary>
        /// Adds scheduledOn, timeZoneId and isScheduleWithTWRequired to the sync inputs of
        /// SyncAndSendCampaign, with blastId placed first.
        /// </summary>
        [OperationContract]
        Result<string> SyncAndScheduleCampaign(Guid blastId, string campaignId,
            List<Guid> mktListsRequireSyncing, List<Guid> mktListsAlreadySyncing, bool isScheduledAlready, bool isScheduleWithTWRequired, DateTime scheduledOn, string timeZoneId, string token);


        /// <summary>
        /// Its only input is a string named t rather than token.
        /// </summary>
        [OperationContract]
        Result<string> CheckCRMConnection(string t);

        [OperationContract]
        Result<string> AddUpdateStaggingOrgInfo(string APIKey, string token);

        [OperationContract]
        Result<Interest> CreateMailChimpInterest(string listId, string listName, string marketingListName, string token);

        [OperationContract]
        Result<bool> DeleteMailChimpInterest(string listId, string interestName, string token);

        [OperationContract]
        Result<bool> DeleteMailChimpCampaign(Guid blastId, string campaignId, string token);

        [OperationContract]
        Result<CampaignStatus> CheckMailChimpCampaignStatus(string campaignId, string token);

        [OperationContract]
        Result<Campaign> RetrieveMailChimpCampaign(string campaignId, string token);

        [OperationContract]
        Result<ListOfLists> RetrieveMailChimpLists(string token);

        /// <summary>
        /// token comes first here, before the offSetCounter and pageSize paging inputs.
        /// </summary>
        [OperationContract]
        Result<ListOfLists> RetrieveMailChimpListsPagedResult(string token, int offSetCounter, int pageSize);

        [OperationContract]
        Result<ListOfMergeFields> RetrieveMailChimpListMergeFields(string listId, string token);

        [OperationContract]
        Result<MergeField> CreateMailChimpMergeField(MergeField field, string listId, string token);

        [OperationContract]
        Result<MergeField> UpdateMailChimpMergeField(MergeField field, string listId, string savedMergeTag,
            string token);

        /// <summary>
        /// deliveryTime and timeWarp match the values CampaignScheduler serializes as schedule_time
        /// and timewarp, while timeZoneId is an extra string that class does not hold.
        /// </summary>
        [OperationContract]
        Result<string> ScheduleMailChimpCampaign(string campaignId, DateTime deliveryTime, bool timeWarp,
            string timeZoneId, string token);

        [OperationContract]
        Result<bool> UnscheduleMailChimpCampaign(string campaignId, string token);

        [OperationContract]
        Result<string> SendMailChimpCampaign(string campaignId, string token);

        [OperationContract]
        Result<string> SendMailChimpCampaignTest(string campaignId, List<string> emails, string token);

        [OperationContract]
        Result<InterestCategory> RetrieveMailChimpInterestCategory(string listId, string token);

        [OperationContract]
        Result<ListOfFolders> RetrieveMailChimpFolders(string token);

        [OperationContract]
        Result<ListOfTemplates> RetrieveMailChimpTemplates(string token);

        [OperationContract]
        Result<ListOfTemplates> RetrieveMailChimpTypedTemplates(string token, TemplateType type);

        /// <summary>
        /// sortField and sortOrder are free strings, so the contract itself checks neither value.
        /// </summary>
        [OperationContract]
        Result<ListOfTemplates> RetrieveSortedMailChimpTypedTemplates(string token, TemplateType type, string sortField, string sortOrder);

        [OperationContract]
        Result<bool> DeleteMailChimpMergeField(string mergeFieldName, string listId, string token);

        [OperationContract]
        Result<bool> RemoveSolution(string token);

        /// <summary>
        /// The flag keeps its spelling manulSyncRequest; renaming a parameter changes the message
        /// element name WCF expects on the wire.
        /// </summary>
        [OperationContract]
        Result<string> UpdateManualSyncRequest(string campaignId, Guid blastId, bool manulSyncRequest, string token);

    }
}
