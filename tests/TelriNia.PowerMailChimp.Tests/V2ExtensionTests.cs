/*
 * Runs ExtensionPlugin classes by their full type names through Crm.RunExtension. Each call passes
 * a pipe-separated key=value string or a JSON text, and the test checks the returned text, either
 * parsed with Newtonsoft or compared as a plain string. Tests also check the store or the faked
 * CRM rows afterwards. The client reaches the shared server through the MAILCHIMP_API_ROOT
 * variable, which is set when StandIn.Store is first touched. Each test hands over StandIn.ApiKey
 * in whatever form its extension reads, either as a configuration row or as a parameter. Seeded
 * names and ids are made unique per test, and several tests end with a call that lacks
 * configuration or a parameter, to check the fixed error text.
 */
using FakeXrmEasy.Extensions;
using MailChimpStandIn;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelriNia.PowerMailChimp.Tests
{
    using CampaignData = MailChimpStandIn.CampaignData;

    /// <summary>The extensions of the ExtensionPlugin namespace on the v2 client, against the shared stand-in (each test on data of its own ids).</summary>
    public class V2ExtensionTests
    {
        /// <summary>
        /// This is the namespace prefix. A class name, or a class name plus a method name, is
        /// appended to it to form the name RunExtension takes.
        /// </summary>
        private const string E6 = "TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.";
        private static readonly string Key = StandIn.ApiKey;

        /// <summary>
        /// The selector picks which of the store's lists receives the item. Returning the same
        /// object lets a test later read fields that the server changed on it.
        /// </summary>
        private static T Add<T>(Func<Store, List<T>> items, T item)
        {
            lock (StandIn.Store) items(StandIn.Store).Add(item);
            return item;
        }

        private static CampaignData Campaign(string status) => Add(s => s.Campaigns, new CampaignData { Id = StandIn.NewId(), Subject = "Spring", Status = status });

        [Fact]
        public void MailChimpList_GivesTheListsTheUsersFilterLetsThrough()
        {
            // NewId is lowercase hex, so the list name is lowercase while the user's filter below
            // is the same prefix in uppercase. The first list is found only because the match
            // ignores case, and the second list, with a different name, must be left out.
            string prefix = "q" + StandIn.NewId();
            Add(s => s.Lists, new ListData { Id = StandIn.NewId(), Name = prefix + " sales", DateCreated = "2024-05-01" });
            Add(s => s.Lists, new ListData { Id = StandIn.NewId(), Name = "other " + StandIn.NewId(), DateCreated = "2024-05-01" });
            // The key is kept in connectionconfigurationname on a row whose category is "3".
            var crm = new Crm(new Entity("connectionconfiguration", Guid.NewGuid()) { ["category"] = "3", ["connectionconfigurationname"] = Key });
            // The systemuser row takes crm.UserId as its id, so it is the calling user's own
            // filter that the extension reads.
            crm.Service.Create(new Entity("systemuser", crm.UserId) { ["new_formextensionmcfilter"] = prefix.ToUpper() });

            // The answer holds a Tasks array: its first element carries Data, the lists that
            // passed the filter.
            JToken tasks = JObject.Parse(crm.RunExtension(E6 + "MailChimpList", null))["Tasks"];

            Assert.Equal(new[] { prefix + " sales" }, tasks[0]["Data"].Select(l => (string)l["Name"]));
            // With an empty CRM there is no key, and the error is placed in the second Tasks
            // element rather than the first.
            Assert.Equal("Service Configuration Not Found", (string)JObject.Parse(new Crm().RunExtension(E6 + "MailChimpList", null))["Tasks"][1]["Error"]);
        }

        /// <summary>
        /// The list is seeded with two merge vars, EMAIL and COMPANY, and only COMPANY has a
        /// FieldType, "text".
        /// </summary>
        private static ListData ListWithMergeVars() => Add(s => s.Lists, new ListData
        {
            Id = StandIn.NewId(),
            Name = "Newsletter " + StandIn.NewId(),
            MergeVars = { new MergeVarData { Tag = "EMAIL", Name = "Email Address" }, new MergeVarData { Tag = "COMPANY", Name = "Company", FieldType = "text" } },
        });

        [Fact]
        public void GetMergeTags_GivesTheListsMergeVarsAndTheEntitysMappings()
        {
            var list = ListWithMergeVars();
            // Both mapping rows point at this list: account maps to COMPANY and contact to FNAME,
            // a tag the list does not have.
            Entity Mapping(string entity, string tag) => new Entity("pmc_entity_mergetag_mapping", Guid.NewGuid()) { ["pmc_entity_name"] = entity, ["pmc_mc_merge_tag"] = tag, ["pmc_mailchimp_list_id"] = list.Id };
            var crm = new Crm(Mapping("account", "COMPANY"), Mapping("contact", "FNAME"));

            // Of the two seeded mappings only COMPANY comes back as selected, and the extension
            // reports a NotCrmMergeTagCount of 1.
            JObject result = JObject.Parse(crm.RunExtension(E6 + "MergeTags.GetMergeTags", "MergeType=1|APIKey=" + Key + "|MailChimpListID=" + list.Id));

            Assert.Equal(new[] { "EMAIL", "COMPANY" }, result["AllMailChimpMergeTags"].Select(t => (string)t["Tag"]));
            Assert.Equal("text", (string)result["AllMailChimpMergeTags"][1]["Field_Type"]);
            Assert.Equal("COMPANY", (string)Assert.Single(result["SelectedEntityMergeTags"])["MergeTag"]);
            Assert.Equal(1, (int)result["NotCrmMergeTagCount"]);
            // With an empty parameter string the answer is plain text, not JSON.
            Assert.Equal("Missing Mailchimp parameters", crm.RunExtension(E6 + "MergeTags.GetMergeTags", ""));
        }

        [Fact]
        public void LoadHeader_GivesTheListsTheFieldsAndTheKey()
        {
            var list = ListWithMergeVars();
            // The rate 23.4 is stored here and reaches the result as Open_rate. The (int) cast on
            // the JToken rounds it, so 23.4 becomes 23.
            lock (StandIn.Store) list.Rates["open_rate"] = 23.4;
            // Each row uses powermc_api_key for the setting's name and powermc_list_id for its
            // value. One row holds the key and the other holds the list id.
            Entity Setting(string name, string value) => new Entity("powermcsubscriptionbehaviorsetting", Guid.NewGuid()) { ["powermc_api_key"] = name, ["powermc_list_id"] = value };
            var crm = new Crm(Setting("powermc_api_key", Key), Setting("powermc_list_id", list.Id));
            // Each of account, contact and lead gets one customizable "name" attribute with an
            // English (1033) display label. Without this metadata the faked context could not
            // answer the extension's metadata requests.
            foreach (string entity in new[] { "account", "contact", "lead" })
            {
                var metadata = new EntityMetadata { LogicalName = entity };
                var name = new StringAttributeMetadata { LogicalName = "name", SchemaName = "Name", IsCustomizable = new BooleanManagedProperty(true) };
                name.DisplayName = new Label(new LocalizedLabel("Name", 1033), new[] { new LocalizedLabel("Name", 1033) });
                metadata.SetAttributeCollection(new AttributeMetadata[] { name });
                crm.Context.InitializeMetadata(metadata);
            }

            JObject result = JObject.Parse(crm.RunExtension(E6 + "MergeTags.LoadHeader", "DNSServiceProvider=MX"));

            // If the call fails, the assertion message shows ErrorDetail.
            Assert.False((bool)result["HasError"], (string)result["ErrorDetail"]);
            Assert.Equal(Key, (string)result["MailChimpAPIKey"]);
            Assert.Equal(23, (int)result["MailChimpListData"].Single(l => (string)l["Id"] == list.Id)["Stats"][0]["Open_rate"]);
            // Lead has exactly one attribute in its metadata, so the result lists that one entry.
            Assert.Equal("Name", (string)Assert.Single(result["LeadEntityMataData"])["SchemaName"]);
            // "MX" is accepted, while "A" gives "Invalid Parameters".
            Assert.Equal("Invalid Parameters", (string)JObject.Parse(crm.RunExtension(E6 + "MergeTags.LoadHeader", "DNSServiceProvider=A"))["ErrorDetail"]);
        }

        /// <summary>
        /// Builds a one-element JSON array describing one merge tag. A null entityId with a null
        /// saved tag stands for a new tag, and the AttributeType defaults to numeric.
        /// </summary>
        private static string Tags(ListData list, string type, string entityId, string current, string saved, string display, string attributeType = "numeric") =>
            new JArray(new JObject
            {
                ["EntityID"] = entityId, ["MailChimpAPIKey"] = Key, ["MailChimpListID"] = list.Id, ["Type"] = type, ["DisplayName"] = display,
                ["SchemaName"] = "revenue", ["EntityName"] = "Account", ["AttributeType"] = attributeType, ["CurrentMergeTag"] = current, ["SavedMergeTag"] = saved,
            }).ToString();

        [Fact]
        public void UpdateDeleteMergeTags_CreatesUpdatesAndDeletesAMergeVarAndItsTag()
        {
            var list = ListWithMergeVars();
            var crm = new Crm();
            // run returns only ErrorDetail. MergeVar reads the list's REVENUE var under the lock
            // and returns null once it is gone.
            string run(string json) => (string)JObject.Parse(crm.RunExtension(E6 + "MergeTags.UpdateDeleteMergeTags", json))["ErrorDetail"];
            MergeVarData MergeVar() { lock (StandIn.Store) return list.MergeVars.SingleOrDefault(m => m.Tag == "REVENUE"); }

            // The first save creates the merge var. Its name is the display name, then "--", then
            // the lowercase entity name, giving "Revenue--account", and the numeric type becomes
            // "number". One zipwhipsf_tag row is also created in CRM, and Single reads it back.
            Assert.Equal("Success.", run(Tags(list, "save", null, "REVENUE", null, "Revenue")));
            Assert.Equal("Revenue--account", MergeVar().Name);
            Assert.Equal("number", MergeVar().FieldType);
            Entity tag = crm.Context.CreateQuery("zipwhipsf_tag").Single();

            // Passing that tag's id and the saved tag renames the same var, giving
            // "Turnover--account", instead of adding a second one.
            Assert.Equal("Success.", run(Tags(list, "save", tag.Id.ToString(), "REVENUE", "REVENUE", "Turnover")));
            Assert.Equal("Turnover--account", MergeVar().Name);

            // The delete removes both the merge var and the CRM tag row.
            Assert.Equal("Success.", run(Tags(list, "delete", tag.Id.ToString(), "REVENUE", "REVENUE", "Turnover")));
            Assert.Null(MergeVar());
            Assert.Empty(crm.Context.CreateQuery("zipwhipsf_tag"));
            // Saving a new tag named COMPANY, which the list already has, fails with a message
            // that names the tag.
            Assert.StartsWith("Unable to create in CRM: COMPANY", run(Tags(list, "save", null, "COMPANY", null, "Company")));
        }

        [Fact]
        public void TemplateList_GivesTheTemplatesOfTheUsersFolders()
        {
            // The folder id is random, between 1000 and 1000999, so it cannot meet
            // TemplateSource's ids, which start at 2000000.
            int folder = 1000 + new Random().Next(1000000);
            Add(s => s.Folders, new FolderData { Id = folder, Name = "Newsletters " + folder, Type = "template" });
            Add(s => s.Templates, new TemplateData { Id = folder, Name = "Spring " + folder, Layout = "basic", FolderId = folder, DateCreated = "2024-05-01" });
            // The second template sits in folder + 1, a folder that this test neither seeds nor
            // names for the user, so it must not be returned.
            Add(s => s.Templates, new TemplateData { Id = folder + 1, Name = "Other " + folder, FolderId = folder + 1, DateCreated = "2024-05-01" });
            Entity Config(string record, string value) => new Entity("pow_powerpackconfiguration", Guid.NewGuid()) { ["pow_record"] = record, ["pow_value"] = value };
            var crm = new Crm(Config("Api Key", Key), Config("Server", "us1"));
            // The user's row takes crm.UserId as its id, and its pow_user value names the seeded
            // folder.
            crm.Service.Create(new Entity("pow_powerpackconfiguration", crm.UserId) { ["pow_user"] = "UserTemplateSys(Newsletters " + folder + "*/," });

            JToken templates = JObject.Parse(crm.RunExtension(E6 + "TemplateList", null))["Templates"];

            // Only "Spring" comes back, listed under Folder in the first Templates element.
            Assert.Equal(new[] { "Spring " + folder }, templates[0]["Folder"].Select(t => (string)t["Name"]));
            // With an empty CRM the error is placed in the second Templates element.
            Assert.Equal("Could not find api key - has the configuration been populated?", (string)JObject.Parse(new Crm().RunExtension(E6 + "TemplateList", null))["Templates"][1]["Error"]);
        }

        [Fact]
        public void TemplateSource_GivesTheSourceAndItsText()
        {
            // The id range is 2000000 to 2999999, which keeps clear of TemplateList's template
            // ids.
            int id = 2000000 + new Random().Next(1000000);
            Add(s => s.Templates, new TemplateData { Id = id, Source = "<html><body><h1>Sale</h1><p>Now on</p></body></html>" });
            var crm = new Crm(new Entity("new_configurationsetting", Guid.NewGuid()) { ["new_name"] = "MailChimp API Key", ["new_value"] = Key });

            // The first dataPacket entry carries content, whose first element holds the two
            // channels.
            JToken content = JObject.Parse(crm.RunExtension(E6 + "TemplateSource", "TemplateID=" + id))["dataPacket"][0]["content"][0];

            Assert.StartsWith("<html>", (string)content["channel1"]);
            // channel2 is the text of the HTML: the h1 and the p each become a line, joined by
            // "\n".
            Assert.Equal("Sale\nNow on", (string)content["channel2"]);
            // Template 1 was never seeded, so the error is placed in the second dataPacket entry.
            Assert.Equal("Invalid Template ID: 1", (string)JObject.Parse(crm.RunExtension(E6 + "TemplateSource", "TemplateID=1"))["dataPacket"][1]["error"]);
        }

        [Fact]
        public void BlastStatus_MarksASentBlastAsSent()
        {
            var campaign = Campaign("sent");
            var blast = new Entity("mailchimp_blast", Guid.NewGuid()) { ["mailchimp_sent"] = false };
            var crm = new Crm(blast, new Entity("mailchimp_smtpconfiguration", Guid.NewGuid()) { ["mailchimp_name"] = "default", ["mailchimp_apikey"] = Key });

            // The campaign's status is "sent", so the extension reports this and sets
            // mailchimp_sent on the blast row.
            Assert.Equal("You are receiving this because sent completely", crm.RunExtension(E6 + "BlastStatus", "campaign_id=" + campaign.Id + "|blast_id=" + blast.Id));
            Assert.True((bool)crm.Context.GetEntityById("mailchimp_blast", blast.Id)["mailchimp_sent"]);
            // The asserted text ends in a stray apostrophe, and the test expects it exactly.
            Assert.Equal("CampaignID parameter not provided by powerAction'", crm.RunExtension(E6 + "BlastStatus", "campaign_id=|blast_id=" + blast.Id));
        }

        [Fact]
        public void UnScheduleBlast_UnschedulesAndResetsTheSentCampaign()
        {
            var campaign = Campaign("schedule");
            var sent = new Entity("new_powermailchimpsentcampaign", Guid.NewGuid()) { ["new_schedulestatus"] = "scheduled" };
            var crm = new Crm(sent, new Entity("new_configurationsetting", Guid.NewGuid()) { ["new_name"] = "MailChimp API Key", ["new_value"] = Key });
            string unschedule = "MailChimpCampaignID=" + campaign.Id + "|SentcampaignID=" + sent.Id;

            // Unscheduling sets the campaign's status back to "save" and empties
            // new_schedulestatus on the CRM row.
            Assert.Equal("Campaign Un Scheduled Successfully.", crm.RunExtension(E6 + "UnScheduleBlast", unschedule));
            lock (StandIn.Store) Assert.Equal("save", campaign.Status);
            Assert.Equal("", crm.Context.GetEntityById("new_powermailchimpsentcampaign", sent.Id)["new_schedulestatus"]);
            // The campaign's status is now "save", so a second call finds nothing to unschedule.
            Assert.Equal("Campaign is not scheduled", crm.RunExtension(E6 + "UnScheduleBlast", unschedule));

            // With only the settings configuration row, its value is the API key.
            campaign = Campaign("schedule");
            crm = new Crm(sent, new Entity("new_configurationsetting", Guid.NewGuid()) { ["new_name"] = "MailChimp Settings Configuration", ["new_value"] = Key });
            Assert.Equal("Campaign Un Scheduled Successfully.", crm.RunExtension(E6 + "UnScheduleBlast", "MailChimpCampaignID=" + campaign.Id + "|SentcampaignID=" + sent.Id));
        }

        [Fact]
        public void CheckBlast_UnschedulesAScheduledCampaignAndWarnsOfASentOne()
        {
            var scheduled = Campaign("schedule");
            var crm = new Crm(new Entity("po_configuration", Guid.NewGuid()) { ["po_name"] = "mailchimpapikey", ["po_config"] = Key });

            // A scheduled campaign is reported as good and is unscheduled to "save" along the way.
            Assert.Equal("Campaign status is good.", crm.RunExtension(E6 + "SendBlast.CheckBlast", "campaignId=" + scheduled.Id));
            lock (StandIn.Store) Assert.Equal("save", scheduled.Status);
            // A sent campaign instead gets the warning, checked only by its first sentence.
            Assert.StartsWith("Campaign status has changed to Sent OR Sending.", crm.RunExtension(E6 + "SendBlast.CheckBlast", "campaignId=" + Campaign("sent").Id));
        }

        [Fact]
        public void VerifyBlast_UnschedulesAndExcludesTheListsInterests()
        {
            var campaign = Campaign("schedule");
            // The MailChimp list has grouping 7, named "tag", and that grouping holds only the
            // group North.
            var mailChimpList = Add(s => s.Lists, new ListData { Id = StandIn.NewId(), Groupings = { new GroupingData { Id = 7, Name = "tag", Groups = { new GroupData { Name = "North" } } } } });
            var crmList = new Entity("list", Guid.NewGuid());
            var crm = new Crm(crmList,
                new Entity("powerpack_settingdefinition", Guid.NewGuid()) { ["powerpack_name"] = "PowerMailChimp_AddOn", ["powerpack_value"] = Key },
                new Entity("pm_mailchimplistdetail", Guid.NewGuid()) { ["pm_listid"] = crmList.Id, ["pm_listdetailid"] = mailChimpList.Id, ["pm_interestingname"] = "North" },
                new Entity("pm_mailchimplistdetail", Guid.NewGuid()) { ["pm_listid"] = crmList.Id, ["pm_listdetailid"] = mailChimpList.Id, ["pm_interestingname"] = "South" });

            // The empty string is the success answer.
            Assert.Equal("", crm.RunExtension(E6 + "VerifyBlastAndMarketingLists.VerifyBlast", "CampaignID=" + campaign.Id + "|blastEntityGuid=" + crmList.Id));

            lock (StandIn.Store)
            {
                Assert.Equal("save", campaign.Status);
                // The campaign gets one condition. Its field is "interests-" plus the grouping id
                // 7, its op is "notmember", and its value is the two CRM interest names joined by
                // a space, "North South", even though South is not a group of the list.
                var condition = Assert.Single(campaign.SegmentConditions);
                Assert.Equal(("interests-7", "notmember", "North South"), (condition["field"], condition["op"], condition["value"]));
            }
            var sent = Add(s => s.Campaigns, new CampaignData { Id = StandIn.NewId(), Title = "Spring", Status = "sent" });
            // A sent campaign is refused with "Campaign is in progress".
            Assert.Equal("Campaign is in progress", crm.RunExtension(E6 + "VerifyBlastAndMarketingLists.VerifyBlast", "CampaignID=" + sent.Id + "|blastEntityGuid=" + crmList.Id));
            // Without a "tag" grouping MailChimp refuses the conditions, and VerifyBlast says so.
            lock (StandIn.Store) mailChimpList.Groupings[0].Name = "region";
            // The grouping is renamed to "region", and a fresh campaign in status "save" is used;
            // the service then rejects the conditions.
            Assert.StartsWith("Unable to update the campaign's segment conditions: ", crm.RunExtension(E6 + "VerifyBlastAndMarketingLists.VerifyBlast", "CampaignID=" + Campaign("save").Id + "|blastEntityGuid=" + crmList.Id));
            // An empty CampaignID gives its own message before any service call.
            Assert.Equal("Campaign ID value is missing", crm.RunExtension(E6 + "VerifyBlastAndMarketingLists.VerifyBlast", "CampaignID=|blastEntityGuid=" + crmList.Id));
        }
    }
}
