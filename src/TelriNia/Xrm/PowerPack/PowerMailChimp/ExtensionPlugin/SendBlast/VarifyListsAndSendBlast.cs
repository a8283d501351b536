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

            var cDictionary = from c in strParams.Split(('|'))
                              let v = c.Split('=')
                              select new { Key = v[0], Value = v[1] };

            var tempDic = cDictionary.ToDictionary(c => c.Key, c => c.Value);

            var C_BlastId = tempDic["BlastId"].ToString();

            if (string.IsNullOrWhiteSpace(C_BlastId))
                return "BlastId Parameter is missing!";

            Guid CRMInstanceId = new Guid(tempDic["CRMInstanceId"].ToString());
            string userId = tempDic["UserId"].ToString();

            string dbName = string.Empty;
            string apiKey = string.Empty;
            int minusMinutes = 0;

            var connnectionString = GetConnectionString(ref dbName, ref minusMinutes, ref apiKey, orgService);

            if (!string.IsNullOrWhiteSpace(connnectionString))
                return connnectionString;


            var mailChimp = new TelriNia.PowerMailChimp.PowerMailChimp(apiKey, "PLACEHOLDER_VALUE");

            var nextAccessBlast = GetBlasts(CRMInstanceId, orgService);

            if (nextAccessBlast == null || nextAccessBlast.Entities.Count == 0)
            {
                UpdateBlast(CRMInstanceId, "Ready to send", orgService);
                return "Ready to send";
            }

            var MemberIdsForList = new List<Guid>();

            foreach (var temp in nextAccessBlast.Entities)
                MemberIdsForList.Add(temp.GetAttributeValue<Guid>("ba_memberid"));

            if (MemberIdsForList.Count == 0)
            {
                UpdateBlast(CRMInstanceId, "Ready to send", orgService);
                return "Ready to send";
            }

            //check campaign Status
            var Campaignlist = DoCampaigns(dbName, C_BlastId, mailChimp);

            if (Campaignlist.Count == 0)
                return "Campaign retrieving Failed";

            if (Campaignlist[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Sending ||
                 Campaignlist[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Sent)
                return "This blast already send!";

            //If this campaign already schedule, change to save as and send
            if (Campaignlist[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Schedule)
            {
                var unscheduleResult = mailChimp.CampaignUnSchedule(C_BlastId);
                if (!unscheduleResult.Success)
                    return unscheduleResult.Message;
            }

            var existingMembers = new List<Guid>();

            //Get the member not in the processed list from the processed
            var notExistingMembers = GetMembersProcessed(MemberIdsForList, orgService);
            if (notExistingMembers != null && notExistingMembers.Count > 0)
            {
                existingMembers = notExistingMembers;
            }

            foreach (var Id in MemberIdsForList)
            {
                var NAMId = DoChecExistingMember(Id, minusMinutes, orgService);
                if (!NAMId.Equals(Guid.Empty))
                    existingMembers.Add(NAMId);
            }

            if (existingMembers.Count > 0)
            {
                var c = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                OrgToken org = new OrgToken(c.OrganizationId, c.OrganizationName);
                string resultCRM = do_Check_connection(dbName, org);

                if (!string.IsNullOrWhiteSpace(resultCRM))
                    return resultCRM;

                var result = do_SynchronizeAndUpdateStatus(dbName,
                            C_BlastId, CRMInstanceId, existingMembers.ToArray(),
                          org.ToTokenString());

                UpdateCallStatus(CRMInstanceId, orgService);
                return "Sync complete, campaign sent";
            }
            else
            {
                var checkResutl = mailChimp.CampaignSendNow(C_BlastId);
                if (checkResutl.Success)
                {
                    UpdateStatusWithError(CRMInstanceId, orgService);
                    return "No synch needed, campaign sent";
                }
                else
                    return checkResutl.Message;
            }

        }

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
                    if (!int.TryParse(mMinutes, out minusMinutes))
                        minusMinutes = 0;
                }
            }

            return string.Empty;
        }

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
            var tConditionExpression = new ConditionExpression();
            tConditionExpression.Operator = ConditionOperator.NotNull;
            tConditionExpression.AttributeName = "ba_memberstatus";
            var ConditionExpression = new ConditionExpression();
            ConditionExpression.Operator = ConditionOperator.Equal;
            ConditionExpression.AttributeName = "ba_campaignid";
            ConditionExpression.Values.Add(CampaignId);

            var filter = new FilterExpression { FilterOperator = LogicalOperator.And };

            filter.Conditions.Add(ConditionExpression);
            linkEntity.LinkCriteria = filter;

            queryCondition.LinkEntities.Add(linkEntity);
            var Filter = new FilterExpression { FilterOperator = LogicalOperator.And };
            Filter.Conditions.Add(tConditionExpression);
            queryCondition.Criteria = Filter;
            return orgService.RetrieveMultiple(queryCondition);


        }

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
            var tConditionExpression = new ConditionExpression();
            tConditionExpression.Operator = ConditionOperator.Null;
            tConditionExpression.AttributeName = "createdon";
            var ConditionExpression = new ConditionExpression();
            ConditionExpression.Operator = ConditionOperator.In;
            ConditionExpression.AttributeName = "ba_memberid";
            foreach (var b in MemberIdsForList) ConditionExpression.Values.Add(b);

            var filter = new FilterExpression { FilterOperator = LogicalOperator.And };

            filter.Conditions.Add(ConditionExpression);
            linkEntity.LinkCriteria = filter;

            queryCondition.LinkEntities.Add(linkEntity);
            var Filter = new FilterExpression { FilterOperator = LogicalOperator.Or };
            Filter.Conditions.Add(tConditionExpression);
            queryCondition.Criteria = Filter;




            var temp = orgService.RetrieveMultiple(queryCondition);
            if (temp == null || temp.Entities.Count == 0)
                return new List<Guid>();

            List<Guid> returnValue = new List<Guid>();
            foreach (var t in temp.Entities)
            {
                Guid Id = Guid.Empty;
                if (t.Attributes.ContainsKey("ba_memberid") && t["ba_memberid"] != null)
                {
                    var temp1 = (EntityReference)t["ba_memberid"];
                    Id = temp1.Id;
                    if (Id != Guid.Empty)
                        returnValue.Add(Id);
                }
            }

            return returnValue;

        }

        private Guid DoChecExistingMember(Guid MemberId, int minusMinutes, IOrganizationService orgService)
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
            var ConditionExpression = new ConditionExpression();
            ConditionExpression.Operator = ConditionOperator.In;
            ConditionExpression.AttributeName = "ba_memberid";
            ConditionExpression.Values.Add(MemberId);

            var filter = new FilterExpression { FilterOperator = LogicalOperator.And };

            filter.Conditions.Add(ConditionExpression);
            linkEntity.LinkCriteria = filter;
            queryCondition.LinkEntities.Add(linkEntity);
            queryCondition.Orders.Add(new OrderExpression { AttributeName = "createdon", OrderType = OrderType.Descending });

            var temp = orgService.RetrieveMultiple(queryCondition);

            if (temp.Entities == null || temp.Entities.Count == 0)
                return MemberId;

            var t = temp.Entities[0];
            Guid Id = Guid.Empty;

            if (t.Attributes.ContainsKey("ba_memberid") && t["ba_memberid"] != null)
            {
                var temp1 = (EntityReference)t["ba_memberid"];
                Id = temp1.Id;
            }

            if (t.Attributes.ContainsKey("createdon") && t["createdon"] != null)
            {
                var createdon = (DateTime)t["createdon"];
                var now = DateTime.Now;
                now = now.AddMinutes(minusMinutes * (-1));
                now = ConvertCurrentTimeToUniversal(now);
                if (now.CompareTo(createdon) > 0)
                    return Id != Guid.Empty ? Id : MemberId;
            }
            else
                return Id != Guid.Empty ? Id : MemberId;

            return Guid.Empty;
        }

        private DateTime ConvertCurrentTimeToUniversal(DateTime currentTime)
        {
            TimeZoneInfo localZone = TimeZoneInfo.Local;
            TimeZoneInfo utcZone = TimeZoneInfo.Utc;
            return TimeZoneInfo.ConvertTime(currentTime, utcZone);
        }

        private string do_SynchronizeAndUpdateStatus(string BaseUrl,
            string CampaignId, Guid CRMInstanceId, Guid[] memberIds,
          string userId)
        {
            BasicHttpBinding myBinding =
                  new BasicHttpBinding(BasicHttpSecurityMode.Transport);

            var Endpoint = new EndpointAddress(new Uri(Path.Combine("https://" + BaseUrl)));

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

            JObject o = new JObject(
           new JProperty("key", ApiKey),
           new JProperty("customerId", CustomerId),
           new JProperty("mcontacts", new JArray(from p in ArryData
                                                 select new JValue(p))));
            return o.ToString();
        }




        private string do_Check_connection(string ApiKey, OrgToken orgToken)
        {
            var url = new Uri(Path.Combine("https://" + ApiKey));

            BasicHttpBinding myBinding =
                new BasicHttpBinding(BasicHttpSecurityMode.Transport);

            var endpoint = new EndpointAddress(url);

            myBinding.OpenTimeout = new TimeSpan(6, 0, 0);
            myBinding.CloseTimeout = new TimeSpan(6, 0, 0);
            myBinding.ReceiveTimeout = new TimeSpan(6, 0, 0);
            myBinding.SendTimeout = new TimeSpan(6, 0, 0);

            var ws = new TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud.MCIntegration2013Client(myBinding, endpoint);
            TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud.CloudResult result = ws.CheckCRMConnection(orgToken.ToTokenString());

            if (result.HasError)
                return result.Result;
            else
                return string.Empty;
        }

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

        private void UpdateBlast(Guid CampaignId, string Message, IOrganizationService orgService)
        {
            var member = new Entity(Blast.EntityLogicalName);
            member.Id = CampaignId;
            member.Attributes["ba_calldetail"] = Message;
            orgService.Update(member);
        }

        private List<CampaignsDataItem> DoCampaigns(string DBName, string CampaignId,
            TelriNia.PowerMailChimp.PowerMailChimp MailChimp)
        {
            var return_Valuse = new List<CampaignsDataItem>();
            var campaigns = MailChimp.Campaigns(CampaignId);
            if (campaigns != null && campaigns.Data != null)
            {
                foreach (CampaignsDataItem campaign in campaigns.Data)
                    return_Valuse.Add(campaign);
            }

            return return_Valuse;
        }
    }
}
