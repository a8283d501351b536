using MailChimpStandIn;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.PowerMailChimp.Tests
{
    using CampaignData = MailChimpStandIn.CampaignData;

    /// <summary>The blast extensions of the Extensions namespace, through the hosted-service stand-in (a private one per test).</summary>
    public class BlastTests
    {
        /// <summary>
        /// Each test appends the rest of the extension's name to this prefix, e.g. E2 +
        /// "SendBlast.CheckBlast".
        /// </summary>
        private const string E2 = "TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.";

        private static Store StoreWith(string status) => new Store
        {
            Lists = { new ListData { Id = "l1", Name = "Newsletter" } },
            Campaigns = { new CampaignData { Id = "c1", Subject = "Spring", ListId = "l1", Status = status, SendTime = status == "schedule" ? "2027-06-01 07:00:00" : "" } },
        };

        /// <summary>
        /// Builds one name/value configuration record with a new id, so one provider can be seeded
        /// with several settings.
        /// </summary>
        private static Entity Setting(string name, string value) =>
            new Entity("sc_powermailchimp_config", Guid.NewGuid()) { ["sc_name"] = name, ["sc_value"] = value };

        [Fact]
        public void BlastStatus_MarksASentBlastAsSent()
        {
            // The test expects BlastStatus to clear this flag once it finds campaign c1 sent.
            var blast = new Entity("rch_blast", Guid.NewGuid()) { ["rch_blast_startpolling"] = true };
            var crm = Crm.WithProvider(StoreWith("sent"), blast);

            Assert.Equal("SentBlast Received", crm.RunExtension(E2 + "BlastStatus", "BlastId=c1|BlastGuid=" + blast.Id));

            Entity stored = crm.Context.GetEntityById("rch_blast", blast.Id);
            Assert.False((bool)stored["rch_blast_startpolling"]);
            Assert.IsType<DateTime>(stored["rch_blast_sent_datetime_dts"]);
            // Missing parameters are the one case in these tests where an extension throws instead
            // of returning its message.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => crm.RunExtension(E2 + "BlastStatus", ""));
            Assert.Equal("Expected parameters: BlastId=<guid>", ex.Message);
        }

        [Theory]
        [InlineData("BlastStatus", "BlastId=c1|BlastGuid=7d1c2b8e-0000-0000-0000-000000000001", "Error in querying the Status of PowerMailChimp Campaign, Error Message: ")]
        [InlineData("SendBlast.CheckBlast", "MailChimpCampaingId=c1", "internal error: ")]
        [InlineData("SendTest", "emails=ann@example.com|campaignID=c1", "Error Running Send Test Campaign: ")]
        [InlineData("VerifyBlastAndMarketingLists.VerifyBlast", "m_campaignid=c1|blastid=7d1c2b8e-0000-0000-0000-000000000001", "An error occurred while execution - ")]
        public void WithoutTheProviderUrl_EachExtensionAnswersWithItsError(string extension, string strParams, string error)
        {
            Assert.StartsWith(error, new Crm().RunExtension(E2 + extension, strParams));
        }

        [Fact]
        public void CheckBlast_UnschedulesAScheduledCampaign()
        {
            var store = StoreWith("schedule");
            var crm = Crm.WithProvider(store);

            // The scheduled campaign is moved back to save. An id the store lacks, c9, comes back
            // as a message rather than an exception.
            Assert.Equal("true", crm.RunExtension(E2 + "SendBlast.CheckBlast", "MailChimpCampaingId=c1"));
            Assert.Equal("save", store.Campaigns[0].Status);
            Assert.Equal("Campaign c9 does not exist.", crm.RunExtension(E2 + "SendBlast.CheckBlast", "MailChimpCampaingId=c9"));
        }

        [Fact]
        public void SendTest_SendsToAtMostThreeAddresses()
        {
            var store = StoreWith("save");
            var crm = Crm.WithProvider(store);

            // Addresses may be separated by ";" or "," (both forms appear in this test). Those
            // tested end up in the campaign's TestEmails.
            Assert.Equal("Test sent to ann@example.com, bob@example.com.", crm.RunExtension(E2 + "SendTest", "emails=ann@example.com;bob@example.com|campaignID=c1"));
            Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, store.Campaigns[0].TestEmails);
            // Four addresses are over the limit of three, so nothing is sent.
            Assert.Equal("Test not sent - no more than three email addresses can be tested at a time",
                crm.RunExtension(E2 + "SendTest", "emails=a@example.com,b@example.com,c@example.com,d@example.com|campaignID=c1"));
        }

        [Fact]
        public void SendTest_RefusesASentCampaign()
        {
            var crm = Crm.WithProvider(StoreWith("sent"));
            Assert.Equal("Test not sent - Campaign has already been delivered", crm.RunExtension(E2 + "SendTest", "emails=ann@example.com|campaignID=c1"));
        }

        [Fact]
        public void UnScheduleBlast_UnschedulesAndResetsTheBlast()
        {
            var store = StoreWith("schedule");
            // UnScheduleBlast reads this record and, on success, empties m_campaignid and clears
            // m_scheduledpending.
            var blast = new Entity("m_blast", Guid.NewGuid()) { ["m_campaignid"] = "c1", ["m_scheduledpending"] = true };
            var crm = Crm.WithProvider(store, blast);

            Assert.Equal("Campaign unscheduled.", crm.RunExtension(E2 + "UnScheduleBlast", "m_campaignid=c1|blastid=" + blast.Id));

            Assert.Equal("save", store.Campaigns[0].Status);
            Entity stored = crm.Context.GetEntityById("m_blast", blast.Id);
            Assert.Equal("", stored["m_campaignid"]);
            Assert.False((bool)stored["m_scheduledpending"]);
            // A second run fails, because c1 is now in save status rather than schedule.
            Assert.Equal("The campaign is not in schedule status, hence unscheduling is not possible.",
                crm.RunExtension(E2 + "UnScheduleBlast", "m_campaignid=c1|blastid=" + blast.Id));
        }

        [Fact]
        public void VerifyBlast_UnschedulesAScheduledCampaignAndRefusesASentOne()
        {
            var store = StoreWith("schedule");
            var crm = Crm.WithProvider(store);
            string blastId = Guid.NewGuid().ToString();

            // A successful verify returns an empty string and unschedules the scheduled campaign
            // on the way.
            Assert.Equal("", crm.RunExtension(E2 + "VerifyBlastAndMarketingLists.VerifyBlast", "m_campaignid=c1|blastid=" + blastId));
            Assert.Equal("save", store.Campaigns[0].Status);

            // Editing the shared store directly changes what the next call sees.
            store.Campaigns[0].Status = "sent";
            Assert.Equal("This campaign has already been sent.", crm.RunExtension(E2 + "VerifyBlastAndMarketingLists.VerifyBlast", "m_campaignid=c1|blastid=" + blastId));
        }

        [Fact]
        public void SyncMarketingList_AsksTheServiceToSyncTheList()
        {
            var store = new Store();
            var crm = Crm.WithProvider(store);
            Guid list = Guid.NewGuid();

            Assert.Equal("Sync of the marketing list started.", crm.RunExtension(E2 + "SyncMarketingList", "marketingListGuid=" + list + "|isFullSync=true"));
            Assert.Equal(list, Assert.Single(store.Syncs).MarketingListId);
            Assert.Equal("Execution error. Please contact support with below error details: Invalid input parameters.", crm.RunExtension(E2 + "SyncMarketingList", ""));
        }

        [Fact]
        public void SyncMarketingList_RefusesWhileASyncRunsOrWithinTheIntervalOfTheLatest()
        {
            var store = new Store();
            Guid list = Guid.NewGuid();
            Entity Log(DateTime createdOn, DateTime? actualEnd) =>
                new Entity("pmc_mailchimpactivitylog", Guid.NewGuid()) { ["createdon"] = createdOn, ["actualend"] = actualEnd };
            Entity Party(Entity log) =>
                new Entity("activityparty", Guid.NewGuid()) { ["activityid"] = log.ToEntityReference(), ["partyid"] = new EntityReference("list", list) };
            // Three activity logs, each tied to the list by an activityparty record: one finished
            // five minutes ago, one two days ago, and one still running with no actualend.
            Entity recent = Log(DateTime.UtcNow.AddMinutes(-10), DateTime.UtcNow.AddMinutes(-5)), old = Log(DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddDays(-2)),
                running = Log(DateTime.UtcNow.AddMinutes(-1), null);
            var crm = Crm.WithProvider(store, Setting("FullSyncInterval", "60"), recent, Party(recent), old, Party(old), running, Party(running));
            string partial = "marketingListGuid=" + list + "|isFullSync=false";

            // The running log is checked first: the request is refused while it exists, although a
            // recently finished log exists too.
            Assert.StartsWith("Existing sync initiated is not finalized", crm.RunExtension(E2 + "SyncMarketingList", partial));
            crm.Service.Delete(running.LogicalName, running.Id);
            // With the running log deleted, the log that finished five minutes ago falls within
            // the FullSyncInterval setting of 60, so the request is still refused.
            Assert.Equal("Requested to initiate a FULL sync of the list and recently another FULL sync has been completed within the time interval.",
                crm.RunExtension(E2 + "SyncMarketingList", partial));
            // Neither refusal reached the service, so no sync was recorded.
            Assert.Empty(store.Syncs);
        }

        [Fact]
        public void VarifyListsAndSendBlast_SyncsTheCampaignsListsAndSendsIt()
        {
            var store = StoreWith("save");
            Guid campaign = Guid.NewGuid(), segment = Guid.NewGuid();
            // The campaignlist reaches the campaign through the mc_mailchimpsegment record that
            // shares its mc_segment value. That segment Guid is the one the sync is asked for.
            var crm = Crm.WithProvider(store,
                Setting("WaitForTaskMinutes", "5"),
                new Entity("mc_campaignextension", campaign),
                new Entity("campaignlist", Guid.NewGuid()) { ["mc_segment"] = segment, ["listname"] = "Newsletter", ["statecode"] = new OptionSetValue(0) },
                new Entity("mc_mailchimpsegment", Guid.NewGuid()) { ["mc_segment"] = segment, ["mc_campaignid"] = campaign });

            Assert.Equal("Campaign sent.", crm.RunExtension(E2 + "SendBlast.VarifyListsAndSendBlast", "campaignKey=c1|Id=" + campaign));

            Assert.Equal("sent", store.Campaigns[0].Status);
            Assert.Equal(segment, Assert.Single(store.Syncs).MarketingListId);
            Assert.True((bool)crm.Context.GetEntityById("mc_campaignextension", campaign)["mc_currentclicksync"]);
            // An empty campaignKey gives the numbered message rather than an exception.
            Assert.Equal("1001: Missing MailChimp Campaign Key.", crm.RunExtension(E2 + "SendBlast.VarifyListsAndSendBlast", "campaignKey=|Id=" + campaign));
        }

        [Fact]
        public void ScheduleBlast_SchedulesTheCampaignAtTheTimeOfItsZone()
        {
            var store = StoreWith("save");
            Guid campaign = Guid.NewGuid(), scheduleBlast = Guid.NewGuid();
            // strTimeZone passes the pmc_pmccampaign id. Its pmc_timezonecode of 110 maps through
            // timezonedefinition to Europe/Berlin, which is UTC+2 in June, so 09:00 local on
            // 2027-06-01 becomes 07:00:00 UTC.
            var crm = Crm.WithProvider(store,
                Setting("mailchimppassword", "0123456789abcdef-us1"), Setting("WaitForTaskMinutes", "5"),
                new Entity("pmc_pmccampaign", campaign) { ["pmc_scheduleblastid"] = scheduleBlast, ["pmc_timezonecode"] = 110 },
                new Entity("pmc_scheduleblast", scheduleBlast) { ["pmc_pmccampaignid"] = campaign },
                new Entity("timezonedefinition", Guid.NewGuid()) { ["timezonecode"] = 110, ["standardname"] = "Europe/Berlin" });
            string schedule = "strCampaignId=c1|pmcCampaignId=" + campaign + "|strDate=2027-06-01|strTime=09:00|strTimeZone=" + campaign + "|bEnableSplitTest=false";

            Assert.Equal("Campaign scheduled for 2027-06-01 07:00:00 UTC.", crm.RunExtension(E2 + "ScheduleBlast", schedule));

            Assert.Equal("schedule", store.Campaigns[0].Status);
            Assert.True((bool)crm.Context.GetEntityById("pmc_pmccampaign", campaign)["pmc_issplit"]);
        }

        [Fact]
        public void ScheduleBlast_WithoutAnApiKeyStops()
        {
            // No mailchimppassword setting is seeded, so the extension returns the missing-key
            // message.
            var crm = Crm.WithProvider(StoreWith("save"));
            Assert.Equal("Missing MailChimp API Key or PMC External Endpoint. Please set in global settings or Power MailChimp configuration.",
                crm.RunExtension(E2 + "ScheduleBlast", "strCampaignId=c1|pmcCampaignId=" + Guid.NewGuid() + "|strDate=2027-06-01|strTime=09:00|strTimeZone=" + Guid.NewGuid() + "|bEnableSplitTest=false"));
        }
    }
}
