/*
 * Tests that run the DeleteCampaign and InterestGroupDel plug-ins through a fake CRM plug-in
 * context, with an in-process store standing in for MailChimp. Each test seeds the store and
 * builds a Crm either with an API key setting record or with none. It then fires a Delete message
 * whose pre-image carries the MailChimp identifiers, and checks the store and the log entries. The
 * store is shared across tests, so every read and write of it here takes its lock.
 */
using MailChimpStandIn;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerMailChimp.DeleteCampaign;
using TelriNia.Xrm.PowerPack.PowerMailChimp.InterestGroupDel;
using FakeXrmEasy.Plugins;
using Xunit;

namespace TelriNia.PowerMailChimp.Tests
{
    using CampaignData = MailChimpStandIn.CampaignData;

    /// <summary>The plug-ins on the v2 client, against the stand-in.</summary>
    public class V2PluginTests
    {
        /// <summary>
        /// Builds a name/value setting record of the given entity type with a fresh id, used to
        /// hand the plug-in its MailChimp API key.
        /// </summary>
        private static Entity Setting(string entity, string name, string value) =>
            new Entity(entity, Guid.NewGuid()) { ["power_name"] = name, ["power_value"] = value };

        private static void RunDeleteCampaign(Crm crm, string mailChimpId)
        {
            var ctx = crm.NewPluginContext();
            ctx.MessageName = "Delete";
            ctx.PrimaryEntityName = "power_campaigns";
            // A Delete message carries no target fields, so the plug-in reads the MailChimp id
            // from this pre-image, stored under the key "image".
            ctx.PreEntityImages = new EntityImageCollection
            {
                ["image"] = new Entity("power_campaigns", Guid.NewGuid()) { ["power_mailchimpid"] = mailChimpId, ["power_name"] = "Spring" },
            };
            crm.Context.ExecutePluginWith<DeleteCampaign>(ctx);
        }

        [Fact]
        public void DeleteCampaign_DeletesThatCampaignFromMailChimpAndLeavesAnother()
        {
            // Two campaigns are seeded so the test can show that only the one named in the
            // pre-image is removed.
            string doomed = StandIn.NewId(), kept = StandIn.NewId();
            lock (StandIn.Store)
                StandIn.Store.Campaigns.AddRange(new[] { new CampaignData { Id = doomed }, new CampaignData { Id = kept } });
            var crm = new Crm(Setting("power_xrmconfigurations", "power_mailchimpapikey", StandIn.ApiKey));

            RunDeleteCampaign(crm, doomed);

            lock (StandIn.Store)
            {
                Assert.DoesNotContain(StandIn.Store.Campaigns, c => c.Id == doomed);
                Assert.Contains(StandIn.Store.Campaigns, c => c.Id == kept);
            }
            // Success is also confirmed through the log entry, whose message embeds the deleted
            // id.
            Assert.Contains(crm.Context.CreateQuery("power_xrmlogentry"), e => (string)e["power_message"] == "Mailchimp campaign with id " + doomed + " successfully deleted.");
        }

        [Fact]
        public void DeleteCampaign_WithoutAnApiKeyLogsTheErrorAndLetsTheDeleteGoOn()
        {
            string id = StandIn.NewId();
            lock (StandIn.Store) StandIn.Store.Campaigns.Add(new CampaignData { Id = id });
            // No setting records are passed, so the plug-in finds no API key.
            var crm = new Crm();

            RunDeleteCampaign(crm, id);

            Assert.Contains(crm.Context.CreateQuery("power_xrmlogentry"),
                e => (string)e["power_level"] == "Error" && (string)e["power_message"] == "Error On Execute - The api key could not be retrieved");
            // The test passes only if no exception escapes the plug-in, so the CRM delete goes
            // ahead while the MailChimp campaign stays untouched.
            lock (StandIn.Store) Assert.Contains(StandIn.Store.Campaigns, c => c.Id == id);
        }

        private static void RunInterestGroupDel(Crm crm, string listId, string grouping, string group)
        {
            var ctx = crm.NewPluginContext();
            ctx.MessageName = "Delete";
            ctx.PrimaryEntityName = "listmember";
            // Here the pre-image key and its field names all come from ParameterName rather than
            // literal strings.
            ctx.PreEntityImages = new EntityImageCollection
            {
                [ParameterName.PreImage] = new Entity("listmember", Guid.NewGuid())
                {
                    [ParameterName.MailChimpListId] = listId,
                    [ParameterName.InterestGroupingName] = grouping,
                    [ParameterName.InterestGroupName] = group,
                },
            };
            crm.Context.ExecutePluginWith<InterestGroupDel>(ctx);
        }

        [Fact]
        public void InterestGroupDel_RemovesThatGroupFromItsGrouping()
        {
            // Both groupings hold a group named "North", so the result shows the deletion is
            // matched on the grouping name as well as the group name.
            var list = new ListData
            {
                Id = StandIn.NewId(),
                Groupings =
                {
                    new GroupingData { Id = 7, Name = "Regions", Groups = { new GroupData { Name = "North" }, new GroupData { Name = "South" } } },
                    new GroupingData { Id = 8, Name = "Topics", Groups = { new GroupData { Name = "North" } } },
                },
            };
            lock (StandIn.Store) StandIn.Store.Lists.Add(list);
            var crm = new Crm(new Entity(ParameterName.Entity, Guid.NewGuid())
            {
                [ParameterName.PluginConfigurationName] = ParameterName.APIKeyName,
                [ParameterName.PluginConfigurationValue] = StandIn.ApiKey,
            });

            RunInterestGroupDel(crm, list.Id, "Regions", "North");

            lock (StandIn.Store)
            {
                // Groupings[0] ("Regions") loses "North" and keeps "South", while Groupings[1]
                // ("Topics") still has its "North".
                Assert.Equal(new[] { "South" }, list.Groupings[0].Groups.Select(g => g.Name));
                Assert.Equal(new[] { "North" }, list.Groupings[1].Groups.Select(g => g.Name));
            }
        }

        [Fact]
        public void InterestGroupDel_WithoutAnApiKeyBlocksTheDelete()
        {
            // Unlike DeleteCampaign, a missing key here throws InvalidPluginExecutionException,
            // which makes CRM cancel the delete.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => RunInterestGroupDel(new Crm(), "l1", "Regions", "North"));
            Assert.Equal("No API Key found", ex.Message);
        }
    }
}
