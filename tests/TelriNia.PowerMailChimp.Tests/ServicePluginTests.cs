using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Operations;
using Xunit;

namespace TelriNia.PowerMailChimp.Tests
{
    using CampaignData = MailChimpStandIn.CampaignData;

    /// <summary>The 001 plug-ins, which call the hosted service IPMCService (the stand-in, over https).</summary>
    public class ServicePluginTests
    {
        private static Crm CrmWithServiceUrl() =>
            new Crm(new Entity("new_customsetting", Guid.NewGuid()) { ["new_name"] = "API_URL", ["new_value"] = StandIn.Url });

        private static void RunDeleteMCCampaign(Crm crm, string mailChimpId)
        {
            var ctx = crm.NewPluginContext();
            ctx.MessageName = "Delete";
            var target = new EntityReference("lk_mc_campaign", Guid.NewGuid());
            ctx.InputParameters = new ParameterCollection { ["Target"] = target };
            ctx.PreEntityImages = new EntityImageCollection
            {
                ["PreImage"] = new Entity(target.LogicalName, target.Id) { [TelriNia.XRT.Resources.ResourceMCCampaign.Id] = mailChimpId },
            };
            crm.Context.ExecutePluginWith<PluginDeleteMCCampaign>(ctx);
        }

        [Fact]
        public void DeleteMCCampaign_DeletesTheCampaignThroughTheService()
        {
            string doomed = StandIn.NewId(), kept = StandIn.NewId();
            lock (StandIn.Store) StandIn.Store.Campaigns.AddRange(new[] { new CampaignData { Id = doomed }, new CampaignData { Id = kept } });

            RunDeleteMCCampaign(CrmWithServiceUrl(), doomed);

            lock (StandIn.Store)
            {
                Assert.DoesNotContain(StandIn.Store.Campaigns, c => c.Id == doomed);
                Assert.Contains(StandIn.Store.Campaigns, c => c.Id == kept);
            }
        }

        [Fact]
        public void DeleteMCCampaign_ServiceFailureBlocksTheDelete()
        {
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => RunDeleteMCCampaign(CrmWithServiceUrl(), "no-such-campaign"));
            Assert.Equal("Campaign no-such-campaign does not exist.", ex.Message);
        }
    }
}
