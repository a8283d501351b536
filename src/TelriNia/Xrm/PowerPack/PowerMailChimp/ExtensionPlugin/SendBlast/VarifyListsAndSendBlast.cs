/*
 * Checks a blast's MailChimp campaign and its members, then either hands the members that need
 * syncing to a web service or sends the campaign straight away. Execute parses the pipe-separated
 * key=value parameters, loads settings from ba_setting records, finds the blast's members and
 * reads the campaign status from MailChimp, unscheduling a scheduled campaign first. Members to
 * sync are queue rows with no creation time plus members whose latest queue row is missing or
 * older than a cutoff. Each path that sends writes status fields on the blast record and returns a
 * message string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.IO;
using System.ServiceModel.Security;
using System.ServiceModel.Channels;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelriNia.PowerMailChimp;
using TelriNia.PowerMailChimp.Types.Campaign;
using TelriNia.PowerMailChimp.Types.Member;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.SendBlast
{
    public class VarifyListsAndSendBlast : POExtension
    {
        public VarifyListsAndSendBlast() { }

        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService orgService)
        {
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("missing parameters");

            // Splitting on '|' then '=' means a pair with no '=' throws IndexOutOfRange once
            // ToDictionary enumerates it, and a repeated key throws ArgumentException. A value
            // containing '=' keeps only the text before its second '='.
            var pairs = from c in strParams.Split(('|'))
                              let v = c.Split('=')
                              select new { Key = v[0], Value = v[1] };

            var parameters = pairs.ToDictionary(c => c.Key, c => c.Value);

            // Keys are case-sensitive, and a missing BlastId key throws KeyNotFoundException, so
            // the blank check below only catches a key that is present with an empty value.
            var blastId = parameters["BlastId"];

            if (string.IsNullOrWhiteSpace(blastId))
                return "BlastId Parameter is missing!";

            // Throws KeyNotFoundException if the key is absent and FormatException if the value is
            // not a GUID. This id names the blast record that every later update writes to.
            Guid CRMInstanceId = new Guid(parameters["CRMInstanceId"]);
            string userId = parameters["UserId"];

            string dbName = string.Empty;
            string apiKey = string.Empty;
            int minusMinutes = 0;

            // An empty result means success. Settings with no matching record keep the defaults
            // set just above: empty strings and a cutoff of 0 minutes.
            var settingsError = GetConnectionString(ref dbName, ref minusMinutes, ref apiKey, orgService);

            if (!string.IsNullOrWhiteSpace(settingsError))
                return settingsError;


            var mailChimp = new TelriNia.PowerMailChimp.PowerMailChimp(apiKey, "PLACEHOLDER_VALUE");

            // Returns one row per matching blast action, so the same member can appear more than
            // once in the list built below.
            var blastMembers = GetBlasts(CRMInstanceId, orgService);

            // With no members there is nothing to check, so the blast is marked ready without
            // contacting MailChimp.
            if (blastMembers == null || blastMembers.Entities.Count == 0)
            {
                UpdateBlast(CRMInstanceId, "Ready to send", orgService);
                return "Ready to send";
            }

            var memberIds = new List<Guid>();

            // GetAttributeValue returns Guid.Empty for a missing id, so every row adds one entry
            // and the count always equals the row count.
            foreach (var member in blastMembers.Entities)
                memberIds.Add(member.GetAttributeValue<Guid>("ba_memberid"));

            if (memberIds.Count == 0)
            {
                UpdateBlast(CRMInstanceId, "Ready to send", orgService);
                return "Ready to send";
            }

            //check campaign Status
            var campaigns = DoCampaigns(dbName, blastId, mailChimp);

            // An empty list covers both a null response and a response with no data.
            if (campaigns.Count == 0)
                return "Campaign retrieving Failed";

            // Only the first campaign returned is checked. Sending or Sent stops here with no
            // change to the blast record.
            if (campaigns[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Sending ||
                 campaigns[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Sent)
                return "This blast already send!";

            //If this campaign already schedule, change to save as and send
            if (campaigns[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Schedule)
            {
                // A failed unschedule returns MailChimp's message and stops before any sync or
                // send.
                var unscheduleResult = mailChimp.CampaignUnSchedule(blastId);
                if (!unscheduleResult.Success)
                    return unscheduleResult.Message;
            }

            var membersToSync = new List<Guid>();

            //Get the member not in the processed list from the processed
            var processedMembers = GetMembersProcessed(memberIds, orgService);
            // Queue rows with no creation time are taken as the starting sync list. The loop below
            // adds more ids and removes no duplicates, so a member can be listed twice.
            if (processedMembers != null && processedMembers.Count > 0)
            {
                membersToSync = processedMembers;
            }

            foreach (var memberId in memberIds)
            {
                // Guid.Empty means the member was queued recently enough to skip; any other value
                // is added.
                var memberToSync = DoCheckExistingMember(memberId, minusMinutes, orgService);
                if (!memberToSync.Equals(Guid.Empty))
                    membersToSync.Add(memberToSync);
            }

            if (membersToSync.Count > 0)
            {
                // The organization id and name from the plugin context form the token. It is sent
                // both to the connection check and, as the last argument, to the sync call.
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                OrgToken orgToken = new OrgToken(context.OrganizationId, context.OrganizationName);
                // A non-empty result is the service's error text, which is returned before
                // anything is synchronized or any status is written.
                string connectionError = do_Check_connection(dbName, orgToken);

                if (!string.IsNullOrWhiteSpace(connectionError))
                    return connectionError;

                // The databasename setting is used as the host and path of the service URL, not as
                // a database name. The call's return value is not checked, so the success message
                // follows whenever no exception is thrown.
                do_SynchronizeAndUpdateStatus(dbName,
                            blastId, CRMInstanceId, membersToSync.ToArray(),
                          orgToken.ToTokenString());

                UpdateCallStatus(CRMInstanceId, orgService);
                return "Sync complete, campaign sent";
            }
            else
            {
                // Reached only when no member needs syncing, so the campaign is sent directly
                // through MailChimp.
                var sendResult = mailChimp.CampaignSendNow(blastId);
                if (sendResult.Success)
                {
                    UpdateStatusWithError(CRMInstanceId, orgService);
                    return "No synch needed, campaign sent";
                }
                else
                    return sendResult.Message;
            }

        }

        /// <summary>
        /// Returns an empty string on success and an error message when no setting records exist.
        /// Each record is checked against all three names, compared case-insensitively, so if
        /// several records share a name the last one read wins.
        /// </summary>
        private string GetConnectionString(ref string C_DBName, ref int minusMinutes,
            ref string C_ApiKey, IOrganizationService orgService)
        {
            var queryCondition = new QueryExpression
            {
                EntityName = "ba_setting"
            };
            queryCondition.ColumnSet.AddColumns(new string[] { "ba_name", "ba_value" });

            var Result = orgService.RetrieveMultiple(queryCondition);

            if (Result == null || Result.Entities.Count.Equals(0))
                return "Please set up the settings for connecting to server in the CRM(Setting Entity)";

            foreach (var e in Result.Entities)
            {
                // A record with no ba_name makes GetAttributeValue return null and ToLower throw.
                if (e.GetAttributeValue<string>("ba_name").ToLower() == "databasename")
                {
                    C_DBName = e.GetAttributeValue<string>("ba_value");
                }
                if (e.GetAttributeValue<string>("ba_name").ToLower() == "apikey")
                {
                    C_ApiKey = e.GetAttributeValue<string>("ba_value");
                }
                if (e.GetAttributeValue<string>("ba_name").ToLower() == "minusminutes")
                {
                    string mMinutes = e.GetAttributeValue<string>("ba_value");
                    // A non-numeric value gives a cutoff of 0 minutes.
                    if (!int.TryParse(mMinutes, out minusMinutes))
                        minusMinutes = 0;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns member records with a non-null ba_memberstatus that are inner-joined to blast
        /// actions whose ba_campaignid equals the given id. Execute passes the blast record id
        /// here.
        /// </summary>
        private EntityCollection GetBlasts(Guid CampaignId, IOrganizationService orgService)
        {

            var queryCondition = new QueryExpression
            {
                EntityName = Member.EntityLogicalName,
            };
            queryCondition.ColumnSet.AddColumns(new string[] { "ba_memberid", "ba_calledtimestamp" });

            var linkEntity = new LinkEntity
            {
                LinkFromEntityName = Member.EntityLogicalName,
                LinkFromAttributeName = "ba_memberid",
                LinkToEntityName = BlastAction.EntityLogicalName,
                LinkToAttributeName = "ba_memberid"
            };
            var statusCondition = new ConditionExpression();
            statusCondition.Operator = ConditionOperator.NotNull;
            statusCondition.AttributeName = "ba_memberstatus";
            var campaignCondition = new ConditionExpression();
            campaignCondition.Operator = ConditionOperator.Equal;
            campaignCondition.AttributeName = "ba_campaignid";
            campaignCondition.Values.Add(CampaignId);

            var filter = new FilterExpression { FilterOperator = LogicalOperator.And };

            filter.Conditions.Add(campaignCondition);
            linkEntity.LinkCriteria = filter;

            queryCondition.LinkEntities.Add(linkEntity);
            var criteria = new FilterExpression { FilterOperator = LogicalOperator.And };
            criteria.Conditions.Add(statusCondition);
            queryCondition.Criteria = criteria;
            return orgService.RetrieveMultiple(queryCondition);


        }

        /// <summary>
        /// Returns the member ids of queue rows that have no createdon value and whose linked
        /// member is in the given list. The Or filter holds only that one condition.
        /// </summary>
        private List<Guid> GetMembersProcessed(List<Guid> MemberIdsForList, IOrganizationService orgService)
        {
            var queryCondition = new QueryExpression
            {
                EntityName = BlastMemberQueue.EntityLogicalName
            };
            queryCondition.ColumnSet.AddColumns(new string[] { "ba_name", "createdon", "ba_memberid" });
            var linkEntity = new LinkEntity
            {
                LinkFromEntityName = BlastMemberQueue.EntityLogicalName,
                LinkFromAttributeName = "ba_memberid",
                LinkToEntityName = Member.EntityLogicalName,
                LinkToAttributeName = "ba_memberid"
            };
            var createdOnCondition = new ConditionExpression();
            createdOnCondition.Operator = ConditionOperator.Null;
            createdOnCondition.AttributeName = "createdon";
            var memberCondition = new ConditionExpression();
            memberCondition.Operator = ConditionOperator.In;
            memberCondition.AttributeName = "ba_memberid";
            // Every member id goes into a single In condition, so the number of values grows with
            // the size of the blast.
            foreach (var b in MemberIdsForList) memberCondition.Values.Add(b);

            var filter = new FilterExpression { FilterOperator = LogicalOperator.And };

            filter.Conditions.Add(memberCondition);
            linkEntity.LinkCriteria = filter;

            queryCondition.LinkEntities.Add(linkEntity);
            var criteria = new FilterExpression { FilterOperator = LogicalOperator.Or };
            criteria.Conditions.Add(createdOnCondition);
            queryCondition.Criteria = criteria;




            var queued = orgService.RetrieveMultiple(queryCondition);
            if (queued == null || queued.Entities.Count == 0)
                return new List<Guid>();

            List<Guid> returnValue = new List<Guid>();
            foreach (var row in queued.Entities)
            {
                Guid memberId = Guid.Empty;
                // Only rows whose ba_memberid is present and is a non-empty reference contribute;
                // the value is cast to EntityReference.
                if (row.Attributes.ContainsKey("ba_memberid") && row["ba_memberid"] != null)
                {
                    var memberRef = (EntityReference)row["ba_memberid"];
                    memberId = memberRef.Id;
                    if (memberId != Guid.Empty)
                        returnValue.Add(memberId);
                }
            }

            return returnValue;

        }

        /// <summary>
        /// Returns the member id when it needs syncing and Guid.Empty when it was queued within the
        /// last minusMinutes. Example with minusMinutes = 30 and the current time 10:00 UTC: the
        /// cutoff is 09:30, so a latest row created at 09:10 returns the id and one created at
        /// 09:45 returns Guid.Empty.
        /// </summary>
        private Guid DoCheckExistingMember(Guid MemberId, int minusMinutes, IOrganizationService orgService)
        {
            var queryCondition = new QueryExpression
            {
                EntityName = BlastMemberQueue.EntityLogicalName,
                ColumnSet = new ColumnSet(new string[] { "ba_name", "createdon", "ba_memberid" })
            };
            var linkEntity = new LinkEntity
            {
                LinkFromEntityName = BlastMemberQueue.EntityLogicalName,
                LinkFromAttributeName = "ba_memberid",
                LinkToEntityName = Member.EntityLogicalName,
                LinkToAttributeName = "ba_memberid"
            };
            var memberCondition = new ConditionExpression();
            memberCondition.Operator = ConditionOperator.In;
            memberCondition.AttributeName = "ba_memberid";
            memberCondition.Values.Add(MemberId);

            var filter = new FilterExpression { FilterOperator = LogicalOperator.And };

            filter.Conditions.Add(memberCondition);
            linkEntity.LinkCriteria = filter;
            queryCondition.LinkEntities.Add(linkEntity);
            // Sorting by createdon descending makes the first row the most recent queue entry,
            // which is the only one checked.
            queryCondition.Orders.Add(new OrderExpression { AttributeName = "createdon", OrderType = OrderType.Descending });

            var queued = orgService.RetrieveMultiple(queryCondition);

            // A member with no queue rows has never been queued, so it always needs syncing.
            if (queued.Entities == null || queued.Entities.Count == 0)
                return MemberId;

            var latest = queued.Entities[0];
            Guid queuedMemberId = Guid.Empty;

            if (latest.Attributes.ContainsKey("ba_memberid") && latest["ba_memberid"] != null)
            {
                var memberRef = (EntityReference)latest["ba_memberid"];
                queuedMemberId = memberRef.Id;
            }

            if (latest.Attributes.ContainsKey("createdon") && latest["createdon"] != null)
            {
                var createdon = (DateTime)latest["createdon"];
                var now = DateTime.Now;
                now = now.AddMinutes(-minusMinutes);
                // DateTime.Now has Local kind, which AddMinutes keeps, so the cutoff is converted
                // to UTC before it is compared with createdon.
                now = ConvertCurrentTimeToUniversal(now);
                if (now.CompareTo(createdon) > 0)
                    return queuedMemberId != Guid.Empty ? queuedMemberId : MemberId;
            }
            else
                return queuedMemberId != Guid.Empty ? queuedMemberId : MemberId;

            return Guid.Empty;
        }

        private DateTime ConvertCurrentTimeToUniversal(DateTime currentTime)
        {
            // Converting to TimeZoneInfo.Utc turns a Local-kind time into the matching UTC time.
            return TimeZoneInfo.ConvertTime(currentTime, TimeZoneInfo.Utc);
        }

        /// <summary>
        /// The endpoint is built with https and transport security. All four binding timeouts are
        /// two hours, which allows for a long synchronization.
        /// </summary>
        private string do_SynchronizeAndUpdateStatus(string BaseUrl,
            string CampaignId, Guid CRMInstanceId, Guid[] memberIds,
          string userId)
        {
            BasicHttpBinding myBinding =
                  new BasicHttpBinding(BasicHttpSecurityMode.Transport);

            var Endpoint = new EndpointAddress(new Uri("https://" + BaseUrl));

            // TimeSpan(2, 0, 0) is two hours.
            myBinding.OpenTimeout = new TimeSpan(2, 0, 0);
            myBinding.CloseTimeout = new TimeSpan(2, 0, 0);
            myBinding.ReceiveTimeout = new TimeSpan(2, 0, 0);
            myBinding.SendTimeout = new TimeSpan(2, 0, 0);

            var ws = new TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud.MCIntegration2013Client(myBinding, Endpoint);
            ws.SynchronizeAndSendCampaign(CampaignId, CRMInstanceId, memberIds, false, userId);

            return string.Empty;
        }

        private string MakeStringofArry(string ApiKey, string CustomerId, List<Guid> ArryData)
        {

            // Builds a JSON object with the key, the customer id and an mcontacts array holding
            // one value per GUID.
            JObject o = new JObject(
           new JProperty("key", ApiKey),
           new JProperty("customerId", CustomerId),
           new JProperty("mcontacts", new JArray(from p in ArryData
                                                 select new JValue(p))));
            return o.ToString();
        }




        private string do_Check_connection(string baseUrl, OrgToken orgToken)
        {
            var url = new Uri("https://" + baseUrl);

            BasicHttpBinding myBinding =
                new BasicHttpBinding(BasicHttpSecurityMode.Transport);

            var endpoint = new EndpointAddress(url);

            // TimeSpan(6, 0, 0) is six hours, for each of the four binding timeouts.
            myBinding.OpenTimeout = new TimeSpan(6, 0, 0);
            myBinding.CloseTimeout = new TimeSpan(6, 0, 0);
            myBinding.ReceiveTimeout = new TimeSpan(6, 0, 0);
            myBinding.SendTimeout = new TimeSpan(6, 0, 0);

            var ws = new TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud.MCIntegration2013Client(myBinding, endpoint);
            var result = ws.CheckCRMConnection(orgToken.ToTokenString());

            // On error the service's Result text becomes the message that Execute returns.
            if (result.HasError)
                return result.Result;
            else
                return string.Empty;
        }

        /// <summary>
        /// Sets ba_opensync to true and ba_blaststatus to false, clears ba_credittimestamp and
        /// blanks ba_calldetail. Only attributes set here are sent in the update, so other fields
        /// of the blast keep their values.
        /// </summary>
        private void UpdateStatusWithError(Guid CampaignId, IOrganizationService orgService)
        {
            Entity member = new Entity(Blast.EntityLogicalName);
            member.Id = CampaignId;
            member.Attributes["ba_opensync"] = true;
            member.Attributes["ba_blaststatus"] = false;
            member.Attributes["ba_credittimestamp"] = null;
            member.Attributes["ba_calldetail"] = "";
            orgService.Update(member);
        }

        /// <summary>
        /// Matches the update above except that ba_opensync is false and ba_sendcampaign is set to
        /// true.
        /// </summary>
        private void UpdateCallStatus(Guid CampaignId, IOrganizationService orgService)
        {
            Entity member = new Entity(Blast.EntityLogicalName);
            member.Id = CampaignId;
            member.Attributes["ba_opensync"] = false;
            member.Attributes["ba_blaststatus"] = false;
            member.Attributes["ba_credittimestamp"] = null;
            member.Attributes["ba_calldetail"] = "";
            member.Attributes["ba_sendcampaign"] = true;
            orgService.Update(member);
        }

        /// <summary>
        /// Writes only ba_calldetail, leaving all other fields of the blast record unchanged.
        /// </summary>
        private void UpdateBlast(Guid CampaignId, string Message, IOrganizationService orgService)
        {
            var member = new Entity(Blast.EntityLogicalName);
            member.Id = CampaignId;
            member.Attributes["ba_calldetail"] = Message;
            orgService.Update(member);
        }

        /// <summary>
        /// Returns an empty list, never null, when MailChimp returns nothing or no data.
        /// </summary>
        private List<CampaignsDataItem> DoCampaigns(string DBName, string CampaignId,
            TelriNia.PowerMailChimp.PowerMailChimp MailChimp)
        {
            var campaignItems = new List<CampaignsDataItem>();
            var campaigns = MailChimp.Campaigns(CampaignId);
            if (campaigns != null && campaigns.Data != null)
            {
                foreach (CampaignsDataItem campaign in campaigns.Data)
                    campaignItems.Add(campaign);
            }

            return campaignItems;
        }
    }
}
