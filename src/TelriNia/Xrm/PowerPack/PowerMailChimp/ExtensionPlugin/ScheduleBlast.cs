/*
 * Schedules the send time of an email campaign from a pipe-delimited parameter string, with CRM
 * data read and written through the organization service. Execute parses the parameters, reads the
 * account settings, and fetches the campaign through the mail API, rejecting campaigns that are
 * already sent or sending. It then collects the contacts of the given marketing list and gathers
 * the list ids that need syncing. The user's date and time are combined and converted to UTC using
 * a time zone found in CRM definitions and matched to a system time zone. If there are ids to
 * sync, a remote integration service is checked and asked to sync and schedule; otherwise the
 * campaign is unscheduled if needed and scheduled directly through the API, and the outcome is
 * written back to the list record.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    using TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud;
    using TelriNia.Xrm.Common;
    using TelriNia.Xrm.PowerPack.PowerMailChimp.Types;

    /// <summary>
    /// The schedule blast.
    /// </summary>
    public class ScheduleBlast : POExtension
    {
        #region Public Methods and Operators

        /// <summary>
        /// The execute.
        /// </summary>
        /// <param name="strParams">
        /// The str params.
        /// </param>
        /// <param name="serviceProvider">
        /// The service provider.
        /// </param>
        /// <param name="orgService">
        /// The org service.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService orgService)
        {
            // Empty or whitespace input throws instead of returning text, and this happens before
            // the try block, so the exception reaches the caller.
            if (string.IsNullOrWhiteSpace(strParams))
            {
                throw new POExtensionException(
                    "Send now params is NULL or empty, please contact TelriNia Support Team");
            }

            // Each pair is split on '=' and keyed by its first part, so "Action=a|List=b" gives
            // Action→a and List→b. A pair without '=' throws IndexOutOfRangeException, a repeated
            // key throws ArgumentException, and any text after a second '=' in a pair is dropped.
            // All of this runs outside the try block, so these exceptions propagate.
            Dictionary<string, string> arrParams =
                strParams.Split('|').Select(item => item.Split('=')).ToDictionary(
                    row => row[0],
                    row => row[1]);

            // A missing key throws KeyNotFoundException here and for each key read below; an empty
            // action returns a message before any service is contacted.
            var actionValue = arrParams["Action"];
            if (string.IsNullOrWhiteSpace(actionValue))
            {
                return "Invalid action";
            }

            // The List value must parse as a Guid, or FormatException propagates. The same id is
            // used to read the list's members and to update the list record's status fields.
            var listId = new Guid(arrParams["List"]);
            var blastId = arrParams["Campaign"];
            var date = arrParams["Date"];
            var time = arrParams["Time"];
            // UserTimeZone is later parsed as the id of a time zone definition record, and Date
            // and Time are parsed with Convert.ToDateTime under the current culture.
            var timeZone = arrParams["UserTimeZone"];
            var apiKey = arrParams["AccountKey"];

            // These defaults stand when the matching settings rows are absent; a sync time of zero
            // makes the age cutoff in GetMyMailingList the current time.
            string apiKeyValue = string.Empty;
            string appUrl = string.Empty;
            int syncTimeInMins = 0;
            try
            {
                // get API Key
                var settingsError = this.GetMCAccountInformation(ref apiKeyValue, ref syncTimeInMins, ref appUrl,orgService);
                // Non-empty text from the settings lookup is an error message and becomes the
                // result.
                if (!string.IsNullOrWhiteSpace(settingsError))
                {
                    return settingsError;
                }

                // The API client uses the key from settings, whereas the AccountKey parameter is
                // only passed to the remote service on the sync path.
                var objPowerMailChimp = new TelriNia.PowerMailChimp.PowerMailChimp(apiKeyValue, "<api-client-name>");
                // "Campaign" is the MailChimp campaign id; "Action" is the CRM campaign's id.
                var campaignResult = this.GetCampaign(apiKeyValue, blastId, objPowerMailChimp);
                // An empty list means the API returned no campaign data for that id; only the
                // first entry is inspected below.
                if (campaignResult.Count == 0)
                {
                    return "Campaign not found";
                }

                // Campaigns that are already sent or being sent are rejected before any CRM data
                // is read or changed.
                if (campaignResult[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Sent)
                {
                    return "This campaign has been sent. Kindly select a scheduled campaign.";
                }

                if (campaignResult[0].Status.Equals(TelriNia.PowerMailChimp.Types.Campaign.Status.Sending))
                {
                    return "This campaign is already in sending process.";
                }
                
                 var contacts = this.GetContacts(listId, orgService);
               
                // When the list has no members, the message is both stored in the list record's
                // sent-status field and returned.
                if (contacts == null || contacts.Entities.Count == 0)
                {
                    SetCampaignPlugInRecord(listId, "Contact not found.", orgService);
                    return "Contact not found.";
                }

                var contactIds = new List<Guid>();
                foreach (var record in contacts.Entities)
                {
                    // Each returned contact adds exactly one id; a missing contactid attribute
                    // yields Guid.Empty rather than an exception.
                    contactIds.Add(record.GetAttributeValue<Guid>("contactid"));
                }

                if (contactIds.Count == 0)
                {
                    SetCampaignPlugInRecord(listId, "Contact not found.", orgService);
                    return "Contact not found.";
                }

                var syncedMemberList = new List<Guid>();
                // GetSyncMemberList returns an empty list, not null, when nothing matches. Its ids
                // seed the list, and the per-contact results are appended after them, with no
                // removal of duplicates.
                var syncMemberList = GetSyncMemberList(contactIds, orgService);
                if (syncMemberList != null && syncMemberList.Count > 0)
                {
                    syncedMemberList = syncMemberList;
                }
                
                foreach (var contactId in contactIds)
                {
                    // Guid.Empty means the contact's newest list record is younger than the sync
                    // window, so the contact is left out. A contact with no such record
                    // contributes its own contact id.
                    var myMailListId = GetMyMailingList(contactId, syncTimeInMins, orgService);
                    if (!myMailListId.Equals(Guid.Empty))
                    {
                        syncedMemberList.Add(myMailListId);
                    }
                }
                // The status is captured before anything changes and tells ScheduleCampaign
                // whether the campaign must be unscheduled first.
                var isScheduled = campaignResult[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Schedule;

                // For example, a date parsed with a midnight time part and a time parsed as
                // 14:30:00 combine into that day at 14:30:00, with Unspecified Kind.
                var scheduledDate = SetScheduleTime(Convert.ToDateTime(date), Convert.ToDateTime(time));
                var timeZoneName = GetUserTimeZone(orgService, new Guid(timeZone));
                // A value of Unspecified Kind is read as a time in the given zone, so 14:30 in a
                // zone at UTC+2 without daylight saving becomes 12:30 UTC. scheduledDate keeps the
                // local value, which is stored on the CRM record.
                var scheduledDateTime = System.TimeZoneInfo.ConvertTimeToUtc(scheduledDate,GetTimeZone(timeZoneName));

                // Any id to sync sends the work to the remote service; an empty list means the
                // campaign is scheduled directly through the API.
                if (syncedMemberList.Count > 0)
                {
                    // The organization id and name from the plugin context identify the
                    // organization to the remote service. The same token string is used for the
                    // connection check and the schedule call.
                    var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                    var token = new OrgToken(context.OrganizationId, context.OrganizationName);                        
                    
                    // A non-empty string means the remote connection check failed; its text ends
                    // the run before anything is scheduled.
                    var credentialValue = GetAPIToken(appUrl,token);
                    if (!string.IsNullOrWhiteSpace(credentialValue))
                    {
                        return credentialValue;
                    }

                    // The ids gathered above go as an array, with the CRM campaign id parsed from
                    // the Action value, which must be a Guid.
                    this.SynchronizeAndScheduleCampaign(apiKey, new Guid(actionValue), syncedMemberList.ToArray(), isScheduled, scheduledDateTime, scheduledDate, appUrl, token.ToTokenString());
                    // After a remote schedule, the list record shows execution status true,
                    // scheduled status false and the local scheduled time, and its sent status is
                    // cleared.
                    SetCampaignPlugInRecord(listId, true, false, scheduledDate, orgService);
                    return "Campaign scheduled!";
                }

                return this.ScheduleCampaign(isScheduled, blastId, listId, scheduledDateTime, scheduledDate, orgService, objPowerMailChimp);
            }
            catch (Exception ex)
            {
                // Any exception inside the try, including those from CRM queries, remote calls and
                // time zone conversion, becomes the returned text, so callers see failures as
                // result strings.
                return ex.Message;
            }
        }

        /// <summary>
        /// The get mca account information.
        /// </summary>
        /// <param name="apiKeyValue">
        /// The api key value.
        /// </param>
        /// <param name="syncTimeInMins">
        /// The sync time in mins.
        /// </param>
        /// <param name="appUrl">
        /// The application url.
        /// </param>
        /// <param name="orgService">
        /// The org service.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        private string GetMCAccountInformation(ref string apiKeyValue, ref int syncTimeInMins, ref string appUrl, IOrganizationService orgService)
        {
            // Every settings record is read, with no filter, and only the name and value columns
            // are requested.
            QueryExpression queryExpression = new QueryExpression();
            queryExpression.EntityName = Entities.PowerMailChimpSettings;
            queryExpression.ColumnSet.AddColumns(new string[] { PowerMailChimpSettings.Columns.PowerMailChimpSettingsName, PowerMailChimpSettings.Columns.PowerMailChimpSettingsValue });
            var collection = orgService.RetrieveMultiple(queryExpression);

            // With no settings records at all, the ref values stay as the caller set them and an
            // error text is returned.
            if (collection == null || collection.Entities.Count.Equals(0))
            {
                return "Please contact TelriNia Support";
            }
            // Names are lowercased and compared with three keys; a later record with the same name
            // overwrites an earlier value. A record with a null name throws NullReferenceException
            // on ToLower, which Execute's catch turns into returned text.
            foreach (var entity in collection.Entities)
            {
                if (entity.GetAttributeValue<string>(PowerMailChimpSettings.Columns.PowerMailChimpSettingsName).ToLower() == "mailchimp." + AccountApiKey.Columns.AccountApiKey)
                {
                    apiKeyValue = entity.GetAttributeValue<string>(PowerMailChimpSettings.Columns.PowerMailChimpSettingsValue);
                }
                if (entity.GetAttributeValue<string>(PowerMailChimpSettings.Columns.PowerMailChimpSettingsName).ToLower() == "mailchimp.powermailchimpapplicationurl")
                {
                    appUrl = entity.GetAttributeValue<string>(PowerMailChimpSettings.Columns.PowerMailChimpSettingsValue);
                }
                if (entity.GetAttributeValue<string>(PowerMailChimpSettings.Columns.PowerMailChimpSettingsName).ToLower() == "mailchimp.synctimeinmins")
                {
                    string synctime = entity.GetAttributeValue<string>(PowerMailChimpSettings.Columns.PowerMailChimpSettingsValue);
                    // A non-numeric sync time falls back to zero minutes.
                    if (!Int32.TryParse(synctime, out syncTimeInMins))
                        syncTimeInMins = 0;
                }
            }
            // An empty string signals success, even when some of the three keys were not present.
            return "";
        }

        /// <summary>
        /// The get campaign.
        /// </summary>
        /// <param name="apiKeyValue">
        /// The api key value.
        /// </param>
        /// <param name="campaignId">
        /// The campaign id.
        /// </param>
        /// <param name="powerMailChimp">
        /// The power mail chimp.
        /// </param>
        /// <returns>
        /// The System.Collections.Generic.List`1[T -&gt; TelriNia.PowerMailChimp.Types.Campaign.CampaignsDataItem.]
        /// </returns>
        private List<TelriNia.PowerMailChimp.Types.Campaign.CampaignsDataItem> GetCampaign(
            string apiKeyValue, 
            string campaignId, 
            TelriNia.PowerMailChimp.PowerMailChimp powerMailChimp)
        {
            List<TelriNia.PowerMailChimp.Types.Campaign.CampaignsDataItem> campaignResult =
                new List<TelriNia.PowerMailChimp.Types.Campaign.CampaignsDataItem>();
            // A null response or null Data yields an empty list, which the caller reports as not
            // found.
            var campaigns = powerMailChimp.Campaigns(campaignId);
            if (campaigns != null && campaigns.Data != null)
            {
                foreach (var campaign in campaigns.Data)
                {
                    campaignResult.Add(campaign);
                }
            }

            return campaignResult;
        }

        /// <summary>
        /// The get contacts.
        /// </summary>
        /// <param name="listId">
        /// The list id.
        /// </param>
        /// <param name="orgService">
        /// The org service.
        /// </param>
        /// <returns>
        /// The Microsoft.Xrm.Sdk.EntityCollection.
        /// </returns>
        private EntityCollection GetContacts(Guid listId, IOrganizationService orgService)
        {
            QueryExpression queryExpression = new QueryExpression();
            queryExpression.EntityName = Contact.EntityLogicalName;
            queryExpression.ColumnSet.AddColumns(new string[] { Contact.Columns.Id, Contact.Columns.FirstName });

            #region Link Entity

            // The link joins contacts to list member rows on the contact id. A LinkEntity defaults
            // to an inner join, so only contacts with a member row whose list equals listId are
            // returned.
            LinkEntity linkEntity = new LinkEntity();

            linkEntity.LinkFromEntityName = Contact.EntityLogicalName;
            linkEntity.LinkFromAttributeName = Contact.Columns.Id;
            linkEntity.LinkToEntityName = ListMember.EntityLogicalName;
            linkEntity.LinkToAttributeName = Contact.Columns.Id;
            // This not-null condition is attached to the top-level criteria, so it is evaluated
            // against the contact entity rather than the linked member rows.
            ConditionExpression conditionExpression = new ConditionExpression();
            conditionExpression.Operator = ConditionOperator.NotNull;
            conditionExpression.AttributeName = ListMember.Columns.Contact;
            FilterExpression listFilterCriteria = new FilterExpression();
            listFilterCriteria.FilterOperator = LogicalOperator.And;
            ConditionExpression conditionListExpression = new ConditionExpression();
            conditionListExpression.Operator = ConditionOperator.Equal;
            conditionListExpression.AttributeName = ListMember.Columns.List;
            conditionListExpression.Values.Add(listId);
            listFilterCriteria.Conditions.Add(conditionListExpression);
            linkEntity.LinkCriteria = listFilterCriteria;

            queryExpression.LinkEntities.Add(linkEntity);

            #endregion

            FilterExpression filterExpression = new FilterExpression();
            filterExpression.FilterOperator = LogicalOperator.And;
            filterExpression.Conditions.Add(conditionExpression);
            queryExpression.Criteria = filterExpression;

            // All matching rows are fetched in a single call, without paging.
            return orgService.RetrieveMultiple(queryExpression);
        }

        /// <summary>
        /// The get sync member list.
        /// </summary>
        /// <param name="memberContact">
        /// The member contacts.
        /// </param>
        /// <param name="orgService">
        /// The org service.
        /// </param>
        /// <returns>
        /// The System.Collections.Generic.List`1[T -&gt; System.Guid.]
        /// </returns>
        private List<Guid> GetSyncMemberList(List<Guid> memberContact, IOrganizationService orgService)
        {
            QueryExpression queryExpression = new QueryExpression();
            queryExpression.EntityName = PowerMailChimpList.EntityLogicalName;
            queryExpression.ColumnSet.AddColumns(new string[] { PowerMailChimpSettings.Columns.PowerMailChimpSettingsName, ListMember.Columns.CreatedOn, ListMember.Columns.MyList });

            #region Link Entity

            LinkEntity contactLink = new LinkEntity();

            // List records are joined through their MyList column to contacts whose ids are in the
            // given set.
            contactLink.LinkFromEntityName = PowerMailChimpList.EntityLogicalName;
            contactLink.LinkFromAttributeName = ListMember.Columns.MyList;
            contactLink.LinkToEntityName = Contact.EntityLogicalName;
            contactLink.LinkToAttributeName = Contact.Columns.Id;

            ConditionExpression contactCondition = new ConditionExpression();
            // One value is added per contact id; the caller guarantees at least one id, since
            // empty contact sets return earlier.
            contactCondition.Operator = ConditionOperator.In;
            contactCondition.AttributeName = Contact.Columns.Id;
            foreach (var contactId in memberContact)
            {
                contactCondition.Values.Add(contactId);
            }

            FilterExpression filterEntityMembers = new FilterExpression();
            filterEntityMembers.FilterOperator = LogicalOperator.And;
            filterEntityMembers.Conditions.Add(contactCondition);
            contactLink.LinkCriteria = filterEntityMembers;
            queryExpression.LinkEntities.Add(contactLink);

            #endregion            

            // Only records whose createdon is null are kept; an Or filter with one condition acts
            // as that condition alone.
            ConditionExpression conditionDate = new ConditionExpression();
            conditionDate.Operator = ConditionOperator.Null;
            conditionDate.AttributeName = ListMember.Columns.CreatedOn;

            FilterExpression filter = new FilterExpression();
            filter.FilterOperator = LogicalOperator.Or;
            filter.Conditions.Add(conditionDate);
            queryExpression.Criteria = filter;

            var collection = orgService.RetrieveMultiple(queryExpression);

            if (collection == null || collection.Entities.Count.Equals(0))
            {
                return new List<Guid>();
            }

            List<Guid> listIds = new List<Guid>();
            foreach (var record in collection.Entities)
            {
                Guid myListId = Guid.Empty;
              
                // Rows with no MyList value give Guid.Empty and are skipped, so only real list ids
                // are returned.
                if (record.Attributes.ContainsKey(ListMember.Columns.MyList) && record[ListMember.Columns.MyList] != null)
                {
                    var myList = (EntityReference)record[ListMember.Columns.MyList];
                    myListId = myList.Id;
                }

                if (myListId != Guid.Empty)
                    listIds.Add(myListId);

            }

            return listIds;
        }

        /// <summary>
        /// The get my mailing list.
        /// </summary>
        /// <param name="Contactid">
        /// The Contactid.
        /// </param>
        /// <param name="syncTimeInMins">
        /// The sync time in mins.
        /// </param>
        /// <param name="orgService">
        /// The org service.
        /// </param>
        /// <returns>
        /// The System.Guid.
        /// </returns>
        private Guid GetMyMailingList(Guid Contactid, int syncTimeInMins, IOrganizationService orgService)
        {
            QueryExpression queryExpression = new QueryExpression();
            queryExpression.EntityName = PowerMailChimpList.EntityLogicalName;
            queryExpression.ColumnSet = new ColumnSet(new[] { PowerMailChimpSettings.Columns.PowerMailChimpSettingsName, ListMember.Columns.CreatedOn, ListMember.Columns.MyList });

            #region Link Entity

            LinkEntity contactLink = new LinkEntity();

            contactLink.LinkFromEntityName = PowerMailChimpList.EntityLogicalName;
            // This is the same join as in GetSyncMemberList, restricted to a single contact.
            contactLink.LinkFromAttributeName = ListMember.Columns.MyList;
            contactLink.LinkToEntityName = Contact.EntityLogicalName;
            contactLink.LinkToAttributeName = Contact.Columns.Id;

            ConditionExpression contactCondition = new ConditionExpression();
            contactCondition.Operator = ConditionOperator.In;
            contactCondition.AttributeName = Contact.Columns.Id;
            contactCondition.Values.Add(Contactid);

            FilterExpression filterEntityMembers = new FilterExpression();
            filterEntityMembers.FilterOperator = LogicalOperator.And;
            filterEntityMembers.Conditions.Add(contactCondition);
            contactLink.LinkCriteria = filterEntityMembers;
            queryExpression.LinkEntities.Add(contactLink);

            #endregion

            // Sorting newest first makes Entities[0] the most recently created matching record.
            queryExpression.Orders.Add(new OrderExpression
            {
                AttributeName = ListMember.Columns.CreatedOn,
                OrderType = OrderType.Descending
            });
            var collection = orgService.RetrieveMultiple(queryExpression);

            // With no record at all, the contact id itself is returned, so the caller adds it to
            // the ids to sync.
            if (collection.Entities == null || collection.Entities.Count.Equals(0))
            {
                return Contactid;
            }
            var mailingList = collection.Entities[0];
            var myList = Guid.Empty;

            if (mailingList.Attributes.ContainsKey(ListMember.Columns.MyList) && mailingList[ListMember.Columns.MyList] != null)
            {
                var myListEntityReference = (EntityReference)mailingList[ListMember.Columns.MyList];
                myList = myListEntityReference.Id;
            }

            if (mailingList.Attributes.ContainsKey(ListMember.Columns.CreatedOn) && mailingList[ListMember.Columns.CreatedOn] != null)
            {
                var createdOn = (DateTime)mailingList[ListMember.Columns.CreatedOn];
                // Server local time minus the window is converted to UTC to match createdon, which
                // CRM returns in UTC. With a 30-minute window, createdon 10:00 UTC and now 10:45
                // UTC, the cutoff 10:15 is later, so the record qualifies. At 10:20 the cutoff
                // 9:50 is earlier, and Guid.Empty is returned.
                var now = DateTime.Now;
                now = now.AddMinutes(-syncTimeInMins);
                now = ConvertLocalTimeToUTC(now);
                if (now.CompareTo(createdOn) > 0)
                    return myList != Guid.Empty ? myList : Contactid;
            }
            else
            {
                // A record without createdon always qualifies and returns its list id, or the
                // contact id when it has none.
                return myList != Guid.Empty ? myList : Contactid;
            }
            // The record exists but is inside the sync window, so the caller skips this contact.
            return Guid.Empty;
        }

        /// <summary>
        /// The convert local time to utc.
        /// </summary>
        /// <param name="serverTime">
        /// The server time.
        /// </param>
        /// <returns>
        /// The System.DateTime.
        /// </returns>
        private DateTime ConvertLocalTimeToUTC(DateTime serverTime)
        {
            // A Local-kind value such as DateTime.Now is converted using the server's time zone; a
            // value that is already UTC comes back unchanged.
            return TimeZoneInfo.ConvertTime(serverTime, TimeZoneInfo.Utc);
        }

        /// <summary>
        /// The get api token.
        /// </summary>
        /// <param name="url">
        /// The url.
        /// </param>
        /// <param name="token">
        /// The token.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        private string GetAPIToken(string url, OrgToken token)
        {
            // The https scheme is prepended, so the application url setting holds host and path
            // without a scheme; Transport security mode requires HTTPS.
            Uri plugInUri = new Uri("https://" + url);

            BasicHttpBinding basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            EndpointAddress endpointAddress = new EndpointAddress(plugInUri);
            // Each of the four binding timeouts is six hours.
            basicHttpBinding.OpenTimeout = new TimeSpan(6, 0, 0);
            basicHttpBinding.CloseTimeout = new TimeSpan(6, 0, 0);
            basicHttpBinding.ReceiveTimeout = new TimeSpan(6, 0, 0);
            basicHttpBinding.SendTimeout = new TimeSpan(6, 0, 0);
            MCIntegration2013Client client = new MCIntegration2013Client(basicHttpBinding, endpointAddress);
            // The remote service checks the CRM connection for this organization token; on error
            // its Result text is returned for the caller to show.
            var connection = client.CheckCRMConnection(token.ToTokenString());
            if (connection.HasError)
                return connection.Result;
            // An empty string means the connection check passed.
            return string.Empty;
        }

        /// <summary>
        /// The synchronize and schedule campaign.
        /// </summary>
        /// <param name="appkey">
        /// The appkey.
        /// </param>
        /// <param name="campaignid">
        /// The campaignid.
        /// </param>
        /// <param name="lsMemberid">
        /// The ls memberid.
        /// </param>
        /// <param name="isScheduled">
        /// The is scheduled.
        /// </param>
        /// <param name="scheduleddatetime">
        /// The scheduleddatetime.
        /// </param>
        /// <param name="scheduleDate">
        /// The schedule Date.
        /// </param>
        /// <param name="url">
        /// The url.
        /// </param>
        /// <param name="credentials">
        /// The credentials.
        /// </param>
        private void SynchronizeAndScheduleCampaign(string appkey, Guid campaignid, Guid[] lsMemberid, bool isScheduled, DateTime scheduleddatetime, DateTime scheduleDate, string url, string credentials)
        {
            // The caller passes the account key as appkey and the CRM campaign's id. Both the UTC
            // time and the unconverted local time are sent.
            BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            // The endpoint and binding are set up the same way as in GetAPIToken.
            Uri plugInUri = new Uri("https://" + url);
            EndpointAddress endpointAddress = new EndpointAddress(plugInUri);
            binding.OpenTimeout = new TimeSpan(6, 0, 0);
            binding.CloseTimeout = new TimeSpan(6, 0, 0);
            binding.ReceiveTimeout = new TimeSpan(6, 0, 0);
            binding.SendTimeout = new TimeSpan(6, 0, 0);
            MCIntegration2013Client client = new MCIntegration2013Client(binding, endpointAddress);
            // Null is passed as the seventh argument, and no result is read, so failures surface
            // only as exceptions, which Execute turns into text.
            client.SynchronizeAndScheduleCampaign(appkey, campaignid, lsMemberid, isScheduled, scheduleddatetime, scheduleDate, null,
                                                            credentials);
        }

        /// <summary>
        /// The schedule campaign.
        /// </summary>
        /// <param name="isScheduled">
        /// The is scheduled.
        /// </param>
        /// <param name="campaignid">
        /// The campaignid.
        /// </param>
        /// <param name="listId">
        /// The list id.
        /// </param>
        /// <param name="scheduledDateTime">
        /// The scheduled date time.
        /// </param>
        /// <param name="createdon">
        /// The createdon.
        /// </param>
        /// <param name="orgService">
        /// The org service.
        /// </param>
        /// <param name="powerMailChimp">
        /// The power mail chimp.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        private string ScheduleCampaign(bool isScheduled, string campaignid, Guid listId, DateTime scheduledDateTime, DateTime createdon, IOrganizationService orgService, TelriNia.PowerMailChimp.PowerMailChimp powerMailChimp)
        {
            // Cancel scheduling campaign
            if (isScheduled)
            {
                // An existing schedule is cancelled before a new time is set. If cancelling fails,
                // its message is returned and no new schedule call is made.
                var unSchedule = powerMailChimp.CampaignUnSchedule(campaignid);
                if (!unSchedule.Success)
                {
                    return unSchedule.Message;
                }
            }

            // Schedule the campaign
            var campaignUTCTime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", scheduledDateTime);
            // The UTC time is sent as yyyy-MM-dd HH:mm:ss on a 24-hour clock, so 12:30 UTC is
            // written as 12:30:00; the third argument is left empty.
            var campaignScheduleResult = powerMailChimp.CampaignSchedule(campaignid, campaignUTCTime, string.Empty);
            if (campaignScheduleResult.Success)
            {
                // After a direct schedule, the list record shows execution status false, scheduled
                // status true and the local scheduled time.
                this.SetCampaignPlugInRecord(listId, false, true, createdon, orgService);
                return "Campaign scheduled!";
            }

            // On failure, the API's message is returned and the list record is not updated.
            return campaignScheduleResult.Message;
        }

        /// <summary>
        /// The set campaign plug in record.
        /// </summary>
        /// <param name="listId">
        /// The list id.
        /// </param>
        /// <param name="validationMessage">
        /// The validation message.
        /// </param>
        /// <param name="orgService">
        /// The org service.
        /// </param>
        private void SetCampaignPlugInRecord(Guid listId, string validationMessage, IOrganizationService orgService)
        {
            // The update holds only the sent-status column, so other fields of the list record
            // keep their values.
            var entity = new Entity(Entities.PowerMailChimpList);
            entity.Id = listId;
            entity.Attributes[PowerMailChimpList.Columns.SentStatus] = validationMessage;
            orgService.Update(entity);
        }

        /// <summary>
        /// The set schedule time.
        /// </summary>
        /// <param name="scheduleDate">
        /// The schedule date.
        /// </param>
        /// <param name="scheduleTime">
        /// The schedule time.
        /// </param>
        /// <returns>
        /// The System.DateTime.
        /// </returns>
        private DateTime SetScheduleTime(DateTime scheduleDate, DateTime scheduleTime)
        {
            // Year, month and day come from the first value, and hour, minute and second from the
            // second; milliseconds are dropped and the Kind is Unspecified.
            return new DateTime(scheduleDate.Year, scheduleDate.Month, scheduleDate.Day, scheduleTime.Hour, scheduleTime.Minute, scheduleTime.Second);
        }

        /// <summary>
        /// The set campaign plug in record.
        /// </summary>
        /// <param name="listId">
        /// The list id.
        /// </param>
        /// <param name="executionStatus">
        /// The execution status.
        /// </param>
        /// <param name="scheduledStatus">
        /// The scheduled status.
        /// </param>
        /// <param name="createdon">
        /// The createdon.
        /// </param>
        /// <param name="orgService">
        /// The org service.
        /// </param>
        private void SetCampaignPlugInRecord(Guid listId, bool executionStatus, bool scheduledStatus, DateTime createdon, IOrganizationService orgService)
        {
            // All four columns are written in one update, and the sent status is cleared to an
            // empty string.
            var entity = new Entity(Entities.PowerMailChimpList);
            entity.Id = listId;
            entity.Attributes[PowerMailChimpList.Columns.ExecutionStatus] = executionStatus;
            entity.Attributes[PowerMailChimpList.Columns.ScheduledStatus] = scheduledStatus;
            entity.Attributes[PowerMailChimpList.Columns.ScheduledTime] = createdon;
            entity.Attributes[PowerMailChimpList.Columns.SentStatus] = "";
            orgService.Update(entity);
        }

        /// <summary>
        /// The get user time zone.
        /// </summary>
        /// <param name="orgService">
        /// The org service.
        /// </param>
        /// <param name="timeZoneId">
        /// The time zone id.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        private string GetUserTimeZone(IOrganizationService orgService, Guid timeZoneId)
        {
            string standardName = string.Empty;
            int bias = -1;
            try
            {
                // The timeZone value is the id of the time zone definition.
                QueryExpression queryExpression = new QueryExpression(Entities.CrmTimeZoneDefinitionBase);
                // The definition's id attribute name is built by appending "id" to its entity
                // name, and the condition filters on it.
                ConditionExpression codeFilter = new ConditionExpression
                {
                    Operator = ConditionOperator.Equal,
                    AttributeName = Entities.CrmTimeZoneDefinitionBase + "id",
                    Values = { timeZoneId },
                };
                queryExpression.Criteria.AddCondition(codeFilter);
                queryExpression.ColumnSet = new ColumnSet(new[] { CrmTimeZoneDefinitionBase.Columns.Bias });
                var entResult = orgService.RetrieveMultiple(queryExpression);
                if (codeFilter != null && entResult.Entities.Count > 0)
                {
                    var ent = entResult[0];
                    if (ent.Contains(CrmTimeZoneDefinitionBase.Columns.Bias))
                    {
                        // The bias serves only as a found marker for the check below; its value is
                        // not used otherwise.
                        bias = ((int)ent.Attributes[CrmTimeZoneDefinitionBase.Columns.Bias]);
                    }
                }

                // The -1 start value marks "not found", which leaves the result empty.
                if (bias != -1)
                {
                    // The definition's own rules are read, and the first one's standard name is
                    // used.
                    QueryExpression subQueryExpression = new QueryExpression(Entities.TimeZoneRule);
                    // Rules are filtered by the same definition id.
                    ConditionExpression subCodeFilter = new ConditionExpression
                    {
                        Operator = ConditionOperator.Equal,
                        AttributeName = Entities.CrmTimeZoneDefinitionBase + "id",
                        Values = { timeZoneId }
                    };
                    subQueryExpression.Criteria.AddCondition(subCodeFilter);
                    subQueryExpression.ColumnSet = new ColumnSet(new[] { TimeZoneRule.Columns.StandardName });
                    var subEntCollection = orgService.RetrieveMultiple(subQueryExpression);

                    if (subEntCollection != null && subEntCollection.Entities.Count > 0)
                    {
                        // No sort order is set, so the first row the service returns supplies the
                        // name.
                        var subEnt = subEntCollection[0];
                        if (subEnt.Contains(TimeZoneRule.Columns.StandardName))
                        {
                            standardName = subEnt.Attributes[TimeZoneRule.Columns.StandardName].ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Any exception in either query is swallowed, so failures also return an empty name.
            return standardName;
        }

        /// <summary>
        /// The get time zone.
        /// </summary>
        /// <param name="standardName">
        /// The standard name.
        /// </param>
        /// <returns>
        /// The System.TimeZoneInfo.
        /// </returns>
        private TimeZoneInfo GetTimeZone(string standardName)
        {
            // The zones come from the server's own list of system time zones.
            var timeZones = TimeZoneInfo.GetSystemTimeZones();
            if (timeZones == null || timeZones.Count < 1)
            {
                return null;
            }

            // Matching compares uppercased standard names and takes the first hit; with no match,
            // null is returned to the caller.
            var matchingZones = timeZones.Where(rec => rec.StandardName.ToUpper().Equals(standardName.ToUpper())).ToList();
            if (matchingZones == null || matchingZones.Count < 1)
            {
                return null;
            }

            // The matched zone is looked up again by its id.
            return TimeZoneInfo.FindSystemTimeZoneById(matchingZones[0].Id);
        }

        /// <summary>
        /// The convert time base on standard name.
        /// </summary>
        /// <param name="serverUtcTime">
        /// The server utc time.
        /// </param>
        /// <param name="standardName">
        /// The standard name.
        /// </param>
        /// <returns>
        /// The System.DateTime.
        /// </returns>
        private DateTime ConvertTimeBaseOnStandardName(DateTime serverUtcTime, string standardName)
        {
            // If no system zones are available, the input time is returned unchanged.
            var timeZones = TimeZoneInfo.GetSystemTimeZones();
            if (timeZones == null || timeZones.Count < 1)
            {
                return serverUtcTime;
            }

            // Matching uses uppercased standard names; with no match, the UTC input is returned
            // unconverted.
            var matchingZones = timeZones.Where(rec => rec.StandardName.ToUpper().Equals(standardName.ToUpper())).ToList();
            if (matchingZones == null || matchingZones.Count < 1)
            {
                return serverUtcTime;
            }

            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(matchingZones[0].Id);
            // The UTC time is shifted into the matched zone, so 12:30 UTC in a zone at UTC+2
            // without daylight saving becomes 14:30.
            return TimeZoneInfo.ConvertTimeFromUtc(serverUtcTime, timeZone);
        }

        #endregion
    }
}
