using FakeXrmEasy.Extensions;
using MailChimpStandIn;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Newtonsoft.Json.Linq;
using TelriNia.Xrm.Common;
using Xunit;

namespace TelriNia.PowerMailChimp.Tests
{
    /// <summary>The extensions of the Extensions namespace on lists and merge tags, through the hosted-service stand-in (a private one per test).</summary>
    public class ListAndMergeTagTests
    {
        private const string E2 = "TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.";

        /// <summary>A CRM whose ProviderURL points at a stand-in of its own with these lists, and whose user has the fields given.</summary>
        private static Crm CrmWith(Store store, params (string Name, object Value)[] userFields)
        {
            var crm = Crm.WithProvider(store);
            var user = new Entity("systemuser", crm.UserId);
            foreach (var (name, value) in userFields) user[name] = value;
            // The systemuser record has the id the plug-ins run as, so the user filter fields are
            // read from it.
            crm.Service.Create(user);
            return crm;
        }

        /// <summary>
        /// List ids follow their position: l0, l1 and so on.
        /// </summary>
        private static Store StoreWith(params string[] listNames) =>
            new Store { Lists = listNames.Select((n, i) => new ListData { Id = "l" + i, Name = n, DateCreated = "2024-05-0" + (i + 1) }).ToList() };

        [Fact]
        public void MailChimpList_GivesOnePageOfTheListsTheUserMaySee()
        {
            var crm = CrmWith(StoreWith("Sales A", "Sales B", "Events"), ("of_mailchimpgrouplists", "sales"));

            // Fields is an array: [0] holds the page of lists, [1] TotalItems and [2]
            // ExceptionString.
            JToken fields = JObject.Parse(crm.RunExtension(E2 + "MailChimpList", "PageNo=0|PageSize=2"))["Fields"];
            Assert.Equal(new[] { "Sales A", "Sales B" }, fields[0]["ListOfMailChimpLists"].Select(l => (string)l["Name"]));
            // TotalItems is 3, one per list in the store, while the "sales" filter leaves the two
            // Sales lists on the page.
            Assert.Equal(3, (int)fields[1]["TotalItems"]);

            JToken second = JObject.Parse(crm.RunExtension(E2 + "MailChimpList", "PageNo=1|PageSize=2"))["Fields"];
            // PageNo is zero-based, so page 1 of size 2 would hold items 3 and 4; none pass the
            // filter, and the message is given instead.
            Assert.Equal("No MailChimp lists available!", (string)second[2]["ExceptionString"]);
        }

        [Fact]
        public void MailChimpList_WithParamsThatAreNoPairsAnswersWithTheError()
        {
            var crm = CrmWith(StoreWith("Sales"));
            JToken fields = JObject.Parse(crm.RunExtension(E2 + "MailChimpList", "PageNo"))["Fields"];
            Assert.Empty(fields[0]["ListOfContactInLists"]);
            // A param without "=" gives the .NET index-out-of-range message in ExceptionString and
            // an empty ListOfContactInLists.
            Assert.Equal("Index was outside the bounds of the array.", (string)fields[2]["ExceptionString"]);
        }

        [Fact]
        public void MailChimpList_WithoutTheServiceUrlAnswersWithTheError()
        {
            var crm = new Crm();
            JToken fields = JObject.Parse(crm.RunExtension(E2 + "MailChimpList", "PageNo=0|PageSize=2"))["Fields"];
            // A CRM with no ProviderURL setting still answers in the Fields shape, with TotalItems
            // 0 and an error text.
            Assert.Equal(0, (int)fields[1]["TotalItems"]);
            Assert.StartsWith("An error has occurred while trying to process this request Error : ", (string)fields[2]["ExceptionString"]);
        }

        [Fact]
        public void MailChimpListOriginal_LeavesOutTheListsTheUsersFilterExcludes()
        {
            var crm = CrmWith(StoreWith("Sales", "Archive Sales", "Events"), ("cit_reportingvisibilityfilter", "!Archive"));

            JToken output = JObject.Parse(crm.RunExtension(E2 + "MailChimpListOriginal", null))["Output"];

            // The filter "!Archive" drops the list whose name contains Archive and keeps the rest
            // in store order.
            Assert.Equal(new[] { "Sales", "Events" }, output[0]["Lists"].Select(l => (string)l["Name"]));
            Assert.Equal("", (string)output[1]["error"]);
        }

        [Fact]
        public void MailChimpListOriginal_WithoutTheServiceUrlAnswersWithTheError()
        {
            var crm = new Crm();
            // The user record is created by hand because this CRM is built without CrmWith.
            crm.Service.Create(new Entity("systemuser", crm.UserId));
            JToken output = JObject.Parse(crm.RunExtension(E2 + "MailChimpListOriginal", null))["Output"];
            Assert.Empty(output[0]["Lists"]);
            Assert.NotEqual("", (string)output[1]["error"]);
        }

        private static Store StoreWithMergeVars() => new Store
        {
            Lists = { new ListData { Id = "l1", MergeVars = { new MergeVarData { Tag = "FNAME", Name = "First Name" }, new MergeVarData { Tag = "COMPANY", Name = "Company" } } } },
        };

        [Fact]
        public void GetMergeTags_GivesTheListsFieldsAndTheSelectedEntitysMappings()
        {
            var crm = CrmWith(StoreWithMergeVars());
            Entity Tag(string table, string tag) => new Entity("pmc_mergetag", Guid.NewGuid()) { ["pmc_crmtable"] = table, ["pmc_mergetag"] = tag, ["pmc_mailchimplistid"] = "l1" };
            crm.Service.Create(Tag("account", "COMPANY"));
            crm.Service.Create(Tag("contact", "FNAME"));

            // entityids=1 selects account, whose type code is 1, so only the account mapping
            // counts as selected.
            JObject result = JObject.Parse(crm.RunExtension(E2 + "MergeTags.GetMergeTags", "entityids=1|mailchimplistid=l1"));

            Assert.Equal(new[] { "FNAME", "COMPANY" }, result["AllMailChimpMergeTags"].Select(t => (string)t["tag"]));
            Assert.True((bool)result["AllMailChimpMergeTags"][0]["public"]);
            Assert.Equal("COMPANY", (string)Assert.Single(result["SelectedEntityMergeTags"])["MergeTag"]);
            // The test expects 1 for the list's two tags with one account mapping; empty params
            // get a plain text answer.
            Assert.Equal(1, (int)result["NotCrmMergeTagCount"]);
            Assert.Equal("The extension has received invalid parameters.", crm.RunExtension(E2 + "MergeTags.GetMergeTags", ""));
        }

        [Fact]
        public void LoadHeader_GivesTheListsAndTheSelectedEntitysFields()
        {
            var crm = CrmWith(StoreWith("Newsletter"));
            var account = new EntityMetadata { LogicalName = "account" };
            var name = new StringAttributeMetadata { LogicalName = "name", SchemaName = "Name", IsCustomizable = new BooleanManagedProperty(true) };
            name.DisplayName = new Label(new LocalizedLabel("Account Name", 1033), new[] { new LocalizedLabel("Account Name", 1033) });
            account.SetAttributeCollection(new AttributeMetadata[] { name });
            // Gives the fake context metadata for account with one customizable string attribute,
            // Name, labelled in language 1033.
            crm.Context.InitializeMetadata(account);

            JObject result = JObject.Parse(crm.RunExtension(E2 + "MergeTags.LoadHeader", "ApiKey=key|EntityAttributes=[{\"n\":\"account\"}]"));

            Assert.False((bool)result["HasError"], (string)result["ErrorDetail"]);
            Assert.Equal("Newsletter", (string)Assert.Single(result["MailChimpListData"])["name"]);
            Assert.Equal("Name", (string)Assert.Single(result["AccountEntityMataData"])["SchemaName"]);
            // The entity type code comes back as the string "1".
            Assert.Equal("1", (string)Assert.Single(result["CRMEntities"])["EntityTypeCode"]);

            // A call with only ApiKey=NOTFOUND is refused in ErrorDetail.
            JObject refused = JObject.Parse(crm.RunExtension(E2 + "MergeTags.LoadHeader", "ApiKey=NOTFOUND"));
            Assert.Equal("Params invalid", (string)refused["ErrorDetail"]);
        }

        /// <summary>
        /// Builds a one-element JSON array for UpdateDeleteMergeTags; entityId null marks a new
        /// tag, SavedMergeTag the tag stored before.
        /// </summary>
        private static string Tags(string type, string entityId, string current, string saved, string display) =>
            new JArray(new JObject
            {
                ["EntityID"] = entityId, ["MailChimpListID"] = "l1", ["Type"] = type, ["DisplayName"] = display, ["SchemaName"] = "name",
                ["EntityName"] = "Account", ["AttributeType"] = "string", ["CurrentMergeTag"] = current, ["SavedMergeTag"] = saved,
            }).ToString();

        [Fact]
        public void UpdateDeleteMergeTags_CreatesUpdatesAndDeletesAFieldAndItsRecord()
        {
            var store = StoreWithMergeVars();
            var crm = CrmWith(store);
            string run(string json) => (string)JObject.Parse(crm.RunExtension(E2 + "MergeTags.UpdateDeleteMergeTags", json))["ErrorDetail"];

            // A new tag is added to the list with the name "display (account)" and recorded as
            // po_mergetag named "display (TAG)".
            Assert.Equal("Processing complete.", run(Tags("save", null, "ACCNAME", null, "Account Name")));
            Assert.Equal("Account Name (account)", store.Lists[0].MergeVars.Single(m => m.Tag == "ACCNAME").Name);
            Entity record = crm.Context.CreateQuery("po_mergetag").Single();
            Assert.Equal("Account Name (ACCNAME)", record["po_name"]);

            // Saving with the record's id renames the list field: "Name (account)".
            Assert.Equal("Processing complete.", run(Tags("save", record.Id.ToString(), "ACCNAME", "ACCNAME", "Name")));
            Assert.Equal("Name (account)", store.Lists[0].MergeVars.Single(m => m.Tag == "ACCNAME").Name);

            // Deleting removes both the list field and the po_mergetag record.
            Assert.Equal("Processing complete.", run(Tags("delete", record.Id.ToString(), "ACCNAME", "ACCNAME", "Name")));
            Assert.DoesNotContain(store.Lists[0].MergeVars, m => m.Tag == "ACCNAME");
            Assert.Empty(crm.Context.CreateQuery("po_mergetag"));

            // A remote delete that fails keeps the record and says so.
            Guid kept = crm.Service.Create(new Entity("po_mergetag"));
            // The list has no OLDTAG, and the delete is reported with the current tag COMPANY
            // while the record stays.
            JObject failed = JObject.Parse(crm.RunExtension(E2 + "MergeTags.UpdateDeleteMergeTags", Tags("delete", kept.ToString(), "COMPANY", "OLDTAG", "Company")));
            Assert.True((bool)failed["HasError"]);
            Assert.Equal("Unable to delete tag \"COMPANY\" from MailChimp. ", (string)failed["ErrorDetail"]);
            Assert.Single(crm.Context.CreateQuery("po_mergetag"));
        }

        [Fact]
        public void UpdateDeleteMergeTags_RefusesANewTagThatTheListHasAlready()
        {
            var crm = CrmWith(StoreWithMergeVars());
            // COMPANY is already in l1, so a new save of it is refused.
            JObject result = JObject.Parse(crm.RunExtension(E2 + "MergeTags.UpdateDeleteMergeTags", Tags("save", null, "COMPANY", null, "Company")));
            Assert.True((bool)result["HasError"]);
            Assert.Equal("Duplicate tag \"COMPANY\". Please delete duplicate tags to proceed.", (string)result["ErrorDetail"]);
        }

        [Fact]
        public void ConfigExtension_TestsTheConnectionOfTheOrganisation()
        {
            var store = new Store();
            var crm = CrmWith(store);
            // An empty store does not know the organisation, and the message names it as contoso.
            JObject unknown = JObject.Parse(crm.RunExtension(E2 + "ConfigExtension", "Config"));
            Assert.False((bool)unknown["Success"]);
            Assert.Equal("The organisation contoso is not connected.", (string)unknown["ErrorMessage"]);

            // The org is registered under the token built from this CRM's id and "contoso", which
            // is what makes the second call succeed and return its ExternalUrl.
            store.Orgs.Add(new OrgData { Token = new OrgToken(crm.OrganizationId, "contoso").ToTokenString(), ExternalUrl = "https://crm.example/contoso" });
            JObject known = JObject.Parse(crm.RunExtension(E2 + "ConfigExtension", "Config"));
            Assert.True((bool)known["Success"]);
            Assert.Equal("https://crm.example/contoso", (string)known["Data"]);
        }
    }
}
