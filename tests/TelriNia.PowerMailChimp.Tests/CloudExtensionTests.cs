using MailChimpStandIn;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.PowerMailChimp.Tests
{
    using CampaignData = MailChimpStandIn.CampaignData;

    /// <summary>The extensions of the ExtensionPlugin namespace on the cloud integration service, against the shared stand-in (PMC_CLOUD_ROOT).</summary>
    public class CloudExtensionTests
    {
        /// <summary>
        /// Prefix of the full type names given to RunExtension; each test appends a class name or a
        /// Class.Method name.
        /// </summary>
        private const string E6 = "TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.";
        private const string NotConnected = "This organisation is not connected to the cloud service.";

        /// <summary>
        /// Adds a draft campaign to the shared store under its lock and returns the same object, so
        /// a test can read its Status and SendTime after the run; crmId stays Guid.Empty where no
        /// CRM blast is linked.
        /// </summary>
        private static CampaignData Campaign(Guid crmId = default)
        {
            var campaign = new CampaignData { Id = StandIn.NewId(), CrmId = crmId, Subject = "Spring", Status = "save" };
            lock (StandIn.Store) StandIn.Store.Campaigns.Add(campaign);
            return campaign;
        }

        /// <summary>
        /// Builds a CRM on the given records and hands it to StandIn.Connect; the tests expect such
        /// a CRM to pass the connection checks that a bare new Crm() fails.
        /// </summary>
        private static Crm Connected(params Entity[] records)
        {
            var crm = new Crm(records);
            StandIn.Connect(crm);
            return crm;
        }

        [Fact]
        public void CheckCloudConnection_AsksTheServiceWhetherItKnowsTheOrganisation()
        {
            // A connected CRM gets an empty string; an unconnected one gets the NotConnected text,
            // returned rather than thrown.
            Assert.Equal("", Connected().RunExtension(E6 + "CheckCloudConnection", "env=crm.example/pmc"));
            Assert.Equal(NotConnected, new Crm().RunExtension(E6 + "CheckCloudConnection", "env=crm.example/pmc"));
        }

        [Fact]
        public void ScheduleBlast_SyncsTheListsContactsAndSchedulesTheCampaign()
        {
            // crmCampaign is the CRM blast id, list and contact make up the marketing list, and
            // zone is the time zone definition that the schedule names as UserTimeZone.
            Guid crmCampaign = Guid.NewGuid(), list = Guid.NewGuid(), contact = Guid.NewGuid(), zone = Guid.NewGuid();
            var campaign = Campaign(crmCampaign);
            Entity Setting(string name, string value) => new Entity("pmc_powermailchimpsettings", Guid.NewGuid()) { ["pmc_name"] = name, ["pmc_value"] = value };
            // Both time zone rules have bias -120, but only the Eastern European one is tied to
            // zone. The expected 06:00 UTC is reached only through that link, since South Africa
            // time, UTC+2 all year, would give 07:00.
            var crm = Connected(
                Setting("mailchimp.accountapikey", StandIn.ApiKey), Setting("mailchimp.powermailchimpapplicationurl", "app.example/pmc"), Setting("mailchimp.synctimeinmins", "5"),
                new Entity("list", list), new Entity("contact", contact) { ["firstname"] = "Ann" },
                new Entity("listmember", Guid.NewGuid()) { ["contactid"] = contact, ["listid"] = list },
                new Entity("timezonedefinition", zone) { ["bias"] = -120 },
                new Entity("timezonerule", Guid.NewGuid()) { ["bias"] = -120, ["standardname"] = "South Africa Standard Time" },
                new Entity("timezonerule", Guid.NewGuid()) { ["bias"] = -120, ["standardname"] = "Eastern European Standard Time", ["timezonedefinitionid"] = new EntityReference("timezonedefinition", zone) });
            // Trace: 09:00 on 2027-06-15 in a zone at UTC+3 is 06:00 UTC, which is the SendTime
            // checked below.
            string schedule = "Action=" + crmCampaign + "|List=" + list + "|Campaign=" + campaign.Id + "|Date=2027-06-15|Time=09:00|UserTimeZone=" + zone + "|AccountKey=app-key";

            Assert.Equal("Campaign scheduled!", crm.RunExtension(E6 + "ScheduleBlast", schedule));

            lock (StandIn.Store)
            {
                // Eastern European summer time is UTC+3.
                Assert.Equal(("schedule", "2027-06-15 06:00:00"), (campaign.Status, campaign.SendTime));
                // The sync entry carries the contact's id in MarketingListId and the CRM campaign
                // id as BlastId.
                Assert.Contains(StandIn.Store.Syncs, s => s.BlastId == crmCampaign && s.MarketingListId == contact);
            }
            // A run that synced the contacts leaves the list's pmc_executionstatus true.
            Assert.True((bool)crm.Context.GetEntityById("list", list)["pmc_executionstatus"]);

            // The contact synced within the window: MailChimp reschedules the campaign directly.
            crm.Service.Create(new Entity("list") { ["pmc_mylist"] = new EntityReference("contact", contact) });
            // The same schedule at 10:00 local time: 10:00 minus 3 hours gives 07:00 UTC.
            Assert.Equal("Campaign scheduled!", crm.RunExtension(E6 + "ScheduleBlast", schedule.Replace("Time=09:00", "Time=10:00")));
            lock (StandIn.Store) Assert.Equal(("schedule", "2027-06-15 07:00:00"), (campaign.Status, campaign.SendTime));
            // The direct reschedule sets pmc_executionstatus back to false.
            Assert.False((bool)crm.Context.GetEntityById("list", list)["pmc_executionstatus"]);
            // An empty Action value is answered with the text "Invalid action", not with an
            // exception.
            Assert.Equal("Invalid action", crm.RunExtension(E6 + "ScheduleBlast", schedule.Replace("Action=" + crmCampaign, "Action=")));
        }

        [Fact]
        public void VarifyListsAndSendBlast_SyncsTheMembersAndSendsTheCampaign()
        {
            // The campaign has no CrmId; the CRM side of this blast is the ba_blast record named
            // by CRMInstanceId.
            var campaign = Campaign();
            Guid instance = Guid.NewGuid(), member = Guid.NewGuid();
            Entity Setting(string name, string value) => new Entity("ba_setting", Guid.NewGuid()) { ["ba_name"] = name, ["ba_value"] = value };
            // These settings live in ba_setting with ba_name/ba_value, not in
            // pmc_powermailchimpsettings as in the schedule test.
            var crm = Connected(Setting("databasename", "app.example/pmc"), Setting("apikey", StandIn.ApiKey), Setting("minusminutes", "5"),
                new Entity("ba_member", member) { ["ba_memberstatus"] = "active" },
                new Entity("ba_blastaction", Guid.NewGuid()) { ["ba_memberid"] = member, ["ba_campaignid"] = instance },
                new Entity("ba_blast", instance));

            Assert.Equal("Sync complete, campaign sent", crm.RunExtension(E6 + "SendBlast.VarifyListsAndSendBlast", "BlastId=" + campaign.Id + "|CRMInstanceId=" + instance + "|UserId=u1"));

            lock (StandIn.Store)
            {
                Assert.Equal("sent", campaign.Status);
                // Here the sync entry carries the ba_blast id as BlastId and the member id as
                // MarketingListId.
                Assert.Contains(StandIn.Store.Syncs, s => s.BlastId == instance && s.MarketingListId == member);
            }
            // A blast that was synced and sent has ba_sendcampaign set to true.
            Assert.True((bool)crm.Context.GetEntityById("ba_blast", instance)["ba_sendcampaign"]);

            // The member queued within the window: the campaign is sent directly, without a sync.
            var direct = Campaign();
            crm.Service.Create(new Entity("ba_blastmemberqueue") { ["ba_memberid"] = new EntityReference("ba_member", member) });
            Assert.Equal("No synch needed, campaign sent", crm.RunExtension(E6 + "SendBlast.VarifyListsAndSendBlast", "BlastId=" + direct.Id + "|CRMInstanceId=" + instance + "|UserId=u1"));
            lock (StandIn.Store) Assert.Equal("sent", direct.Status);
            // An empty BlastId value is reported as text, not thrown.
            Assert.Equal("BlastId Parameter is missing!", crm.RunExtension(E6 + "SendBlast.VarifyListsAndSendBlast", "BlastId=|CRMInstanceId=" + instance + "|UserId=u1"));
        }

        [Fact]
        public void BlastStatistics_HasTheServiceSyncTheBlastsStatistics()
        {
            Guid blast = Guid.NewGuid();
            // The only record is a mailchimp_application whose po_plugintype is crmonline.
            var crm = Connected(new Entity("mailchimp_application", Guid.NewGuid()) { ["po_plugintype"] = "crmonline", ["po_name"] = "app" });

            Assert.Equal("File has been saved successfully.", crm.RunExtension(E6 + "SyncBlast.BlastStatistics", "instanceId=i1|blastId=" + blast + "|action=reports"));

            // The store counts one statistics sync under this blast id.
            lock (StandIn.Store) Assert.Equal(1, StandIn.Store.BlastStatistics[blast]);
            // With an empty instanceId the activation message is returned instead of a sync.
            Assert.Equal("Please activate your organization with a valid token before synchronizing Blast reports.",
                crm.RunExtension(E6 + "SyncBlast.BlastStatistics", "instanceId=|blastId=" + blast + "|action=reports"));
        }

        [Fact]
        public void SyncMarketingList_SendsAContactOfALinkedAccountToTheService()
        {
            // Only this account has a group uid, so only contact (whose parent it is) may be
            // synced.
            var linked = new Entity("account", Guid.NewGuid()) { ["telrinia_mailchimp_pmc_groupuid"] = "group-1" };
            var unlinked = new Entity("account", Guid.NewGuid());
            var contact = new Entity("contact", Guid.NewGuid()) { ["parentcustomerid"] = linked.ToEntityReference() };
            var other = new Entity("contact", Guid.NewGuid()) { ["parentcustomerid"] = unlinked.ToEntityReference() };
            string listId = StandIn.NewId();
            var crm = Connected(linked, unlinked, contact, other);

            Assert.Equal("The contact has been sent to the cloud service for synchronization.", crm.RunExtension(E6 + "SyncMarketingList", "listId=" + listId + "|contactGuid=" + contact.Id));

            // The sync entry pairs the contact's id, as MarketingListId, with the list id from the
            // params.
            lock (StandIn.Store) Assert.Contains(StandIn.Store.Syncs, s => s.MarketingListId == contact.Id && s.MailChimpListId == listId);
            // A contact whose account has no group uid is skipped with a message.
            Assert.Equal("Skipping contact sync, Account for this contact is not linked with MC Group.", crm.RunExtension(E6 + "SyncMarketingList", "listId=" + listId + "|contactGuid=" + other.Id));
        }

        [Fact]
        public void SyncOldBlastsToAzure_UploadsTheStatisticsOfTheAccount()
        {
            string account = StandIn.NewId();

            Assert.Equal("Success-OldBlastsToAzure", Connected().RunExtension(E6 + "SyncOldBlasts.SyncOldBlastsToAzure", "accountId=" + account + "|blastOldStaticsData=opens:3"));

            // The store keeps the uploaded data string under the account id, as a one-element
            // list.
            lock (StandIn.Store) Assert.Equal(new[] { "opens:3" }, StandIn.Store.OldStatistics[account]);
            // A CRM never passed to StandIn.Connect gets NotConnected here as well.
            Assert.Equal(NotConnected, new Crm().RunExtension(E6 + "SyncOldBlasts.SyncOldBlastsToAzure", "accountId=" + account + "|blastOldStaticsData=opens:3"));
        }
    }
}
