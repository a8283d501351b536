/*
 * Runs the Operations plug-ins against the shared server and checks what they do. Each test builds
 * a faked CRM with Crm, fills a plug-in context with a message name, a Target and, where needed, a
 * named pre-image, and runs one plug-in through ExecutePluginWith. It then checks either
 * StandIn.Store, the exception the plug-in threw, or a field the plug-in wrote back onto the
 * Target entity. The plug-ins find the service through a new_customsetting row named API_URL.
 * Because the store is shared by the whole run, every read or change of it is done under a lock on
 * StandIn.Store.
 */
using FakeXrmEasy.Plugins;
using MailChimpStandIn;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Operations;
using Xunit;

namespace TelriNia.PowerMailChimp.Tests
{
    using CampaignData = MailChimpStandIn.CampaignData;

    /// <summary>The Operations plug-ins, which call the hosted service IPMCService (the stand-in, over https).</summary>
    public class ServicePluginTests
    {
        /// <summary>
        /// Reading StandIn.Url first forces the lazy server start and only then returns Address, so
        /// the API_URL value here is already the running server's root.
        /// </summary>
        private static Crm CrmWithServiceUrl() =>
            new Crm(new Entity("new_customsetting", Guid.NewGuid()) { ["new_name"] = "API_URL", ["new_value"] = StandIn.Url });

        /// <summary>
        /// The Target is only a reference with a fresh Guid, so the MailChimp campaign id reaches
        /// the plug-in solely through the "PreImage" pre-image, under the ResourceMCCampaign.Id
        /// attribute. Any exception from the plug-in passes through to the caller.
        /// </summary>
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
            // Two fresh ids are seeded so the test can show that only the named campaign goes:
            // doomed must be gone while kept stays.
            string doomed = StandIn.NewId(), kept = StandIn.NewId();
            // The lock is needed because the server reads and changes the same Store while it
            // handles the plug-in's requests.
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
            // This id was never seeded, so the service refuses the delete. The plug-in raises the
            // service's message unchanged, and that exception is what stops the CRM delete.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => RunDeleteMCCampaign(CrmWithServiceUrl(), "no-such-campaign"));
            Assert.Equal("Campaign no-such-campaign does not exist.", ex.Message);
        }

        [Fact]
        public void UnreachableService_IsReportedByEachPlugin()
        {
            // Unreachable returns an https root on a port that was free a moment ago, so
            // connections to it fail. The three plug-ins below all share this crm.
            var crm = new Crm(new Entity("new_customsetting", Guid.NewGuid()) { ["new_name"] = "API_URL", ["new_value"] = StandIn.Unreachable() });

            var ex = Assert.Throws<InvalidPluginExecutionException>(() => RunDeleteMCCampaign(crm, "camp01"));
            // Only the fixed opening sentence is checked, because the rest of the message depends
            // on the connection error.
            Assert.StartsWith("Unable to delete the campaign from MailChimp Server.", ex.Message);

            var image = new Entity("telrinia_bpm_interest", Guid.NewGuid()) { ["telrinia_remoteid"] = "b1", ["telrinia_categoryid"] = "7" };
            // The interest plug-in reads its pre-image under Constants.PreImage. Here it fails at
            // the connection, so its image data never reaches a server.
            ex = Assert.Throws<InvalidPluginExecutionException>(() => crm.Context.ExecutePluginWith<PluginDeleteMCListGroup>(Delete(crm, "telrinia_bpm_interest", Constants.PreImage, image)));
            Assert.StartsWith("Unable to delete the interest from MailChimp Server.", ex.Message);

            var target = new Entity("pmc_interestcategory", Guid.NewGuid()) { ["pmc_listid"] = "list01", ["pmc_name"] = "Regions" };
            var ctx = crm.NewPluginContext();
            ctx.MessageName = "Create";
            ctx.InputParameters = new ParameterCollection { ["Target"] = target };
            // The create plug-in does not throw here. It writes the error text into
            // pmc_exceptionoccured on the Target, so the test reads that field from the same
            // Entity object after the run.
            crm.Context.ExecutePluginWith<PluginCreateMCListGrouping>(ctx);
            Assert.StartsWith("Error Occured while calling MailChimp service to create interest:", (string)target["pmc_exceptionoccured"]);
        }

        /// <summary>
        /// The Target reference copies the image's id and takes the given logical name. The image
        /// is registered under the pre-image name that the plug-in under test reads.
        /// </summary>
        private static XrmFakedPluginExecutionContext Delete(Crm crm, string entity, string imageName, Entity image)
        {
            var ctx = crm.NewPluginContext();
            ctx.MessageName = "Delete";
            ctx.InputParameters = new ParameterCollection { ["Target"] = new EntityReference(entity, image.Id) };
            ctx.PreEntityImages = new EntityImageCollection { [imageName] = image };
            return ctx;
        }

        /// <summary>
        /// This is the key under which the store holds this CRM's organisation. It is built from
        /// the faked context's OrganizationId together with "contoso", and the org tests use it
        /// both to seed an OrgData and to look it up again.
        /// </summary>
        private static string Token(Crm crm) => new OrgToken(crm.NewPluginContext().OrganizationId, "contoso").ToTokenString();

        [Fact]
        public void CreateMCListGrouping_CreatesTheInterestCategoryAndKeepsItsIdAndItsNameOnUpdate()
        {
            // The list gets a fresh id, so the single grouping asserted below can only have come
            // from this test's plug-in run.
            var list = new ListData { Id = StandIn.NewId() };
            lock (StandIn.Store) StandIn.Store.Lists.Add(list);
            var crm = CrmWithServiceUrl();
            var target = new Entity("pmc_interestcategory", Guid.NewGuid()) { ["pmc_listid"] = list.Id, ["pmc_name"] = "Regions" };
            var ctx = crm.NewPluginContext();
            ctx.MessageName = "Create";
            ctx.InputParameters = new ParameterCollection { ["Target"] = target };

            crm.Context.ExecutePluginWith<PluginCreateMCListGrouping>(ctx);

            lock (StandIn.Store) Assert.Equal("Regions", Assert.Single(list.Groupings).Name);
            // The store keeps the grouping id as a number, while the record keeps it in string
            // form in pmc_mcinterestcategoryid.
            Assert.Equal(list.Groupings[0].Id.ToString(), target["pmc_mcinterestcategoryid"]);
            // On success the field is set to the empty string rather than left out, because the
            // Entity indexer would throw if the attribute were absent.
            Assert.Equal("", target["pmc_exceptionoccured"]);

            // An update without pmc_name takes the name from the pre-image.
            ctx = crm.NewPluginContext();
            ctx.MessageName = "Update";
            // The update target carries only pmc_listid, and the pre-image is the Target from the
            // create step. Assert.Single afterwards shows the update renamed nothing and added no
            // second grouping.
            ctx.InputParameters = new ParameterCollection { ["Target"] = new Entity(target.LogicalName, target.Id) { ["pmc_listid"] = list.Id } };
            ctx.PreEntityImages = new EntityImageCollection { ["pmc_interestcategory_preimage"] = target };
            crm.Context.ExecutePluginWith<PluginCreateMCListGrouping>(ctx);
            lock (StandIn.Store) Assert.Equal("Regions", Assert.Single(list.Groupings).Name);
        }

        [Fact]
        public void CreateMCListGrouping_RecordsTheServicesFailureOnTheRecord()
        {
            var crm = CrmWithServiceUrl();
            var target = new Entity("pmc_interestcategory", Guid.NewGuid()) { ["pmc_listid"] = "no-such-list", ["pmc_name"] = "Regions" };
            var ctx = crm.NewPluginContext();
            ctx.MessageName = "Create";
            ctx.InputParameters = new ParameterCollection { ["Target"] = target };

            crm.Context.ExecutePluginWith<PluginCreateMCListGrouping>(ctx);

            // The service's refusal lands word for word in pmc_exceptionoccured, and the plug-in
            // throws nothing.
            Assert.Equal("List no-such-list does not exist.", target["pmc_exceptionoccured"]);
        }

        [Fact]
        public void DeleteMCListGroup_DeletesTheInterestOfItsCategory()
        {
            // The grouping id is random so it stays apart from other tests' groupings in the
            // shared store: Next(100000) gives 0 to 99999, so the id falls between 9000 and
            // 108999. Two interests are seeded so the test can show that only the one named is
            // removed.
            var grouping = new GroupingData { Id = 9000 + new Random().Next(100000), Groups = { new GroupData { Bit = "b1", Name = "North" }, new GroupData { Bit = "b2", Name = "South" } } };
            lock (StandIn.Store) StandIn.Store.Lists.Add(new ListData { Id = StandIn.NewId(), Groupings = { grouping } });
            // The image names the interest by its Bit in telrinia_remoteid and its grouping by the
            // grouping's decimal id in telrinia_categoryid.
            var image = new Entity("telrinia_bpm_interest", Guid.NewGuid()) { ["telrinia_remoteid"] = "b1", ["telrinia_categoryid"] = grouping.Id.ToString() };
            var crm = CrmWithServiceUrl();

            crm.Context.ExecutePluginWith<PluginDeleteMCListGroup>(Delete(crm, "telrinia_bpm_interest", Constants.PreImage, image));

            // Only "South" is left, so the plug-in matched b1 against the Bit of the groups in
            // that grouping.
            lock (StandIn.Store) Assert.Equal(new[] { "South" }, grouping.Groups.Select(g => g.Name));
            // The same image object is sent again with a Bit that the grouping lacks, and the
            // service's message comes back as the plug-in's exception.
            image["telrinia_remoteid"] = "b9";
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => crm.Context.ExecutePluginWith<PluginDeleteMCListGroup>(Delete(crm, "telrinia_bpm_interest", Constants.PreImage, image)));
            Assert.Equal("Interest b9 does not exist.", ex.Message);
        }

        private static Entity OrgInfo(string name, string url) =>
            new Entity("pmc_orginfo", Guid.NewGuid()) { ["pmc_name"] = name, ["pmc_externalurl"] = url };

        [Fact]
        public void RemoveSolution_ReachesTheServiceForTheOrganisation()
        {
            var crm = CrmWithServiceUrl();
            // The OrgData is seeded under this CRM's token so that the service knows the
            // organisation. SolutionRemoved is then set by the service when the plug-in calls it.
            var org = new OrgData { Token = Token(crm) };
            lock (StandIn.Store) StandIn.Store.Orgs.Add(org);

            crm.Context.ExecutePluginWith<PluginRemoveSolution>(Delete(crm, "pmc_orginfo", "pmc_orginfo_preimage",
                OrgInfo("CRM MailChimp Integration", "https://crm.vendor.example/contoso")));

            lock (StandIn.Store) Assert.True(org.SolutionRemoved);
        }

        [Fact]
        public void RemoveSolution_ServiceFailureBlocksTheDelete()
        {
            var crm = CrmWithServiceUrl();
            // Nothing is seeded for this organisation, and the service answers "Unknown
            // organisation.". Contains is used because the plug-in's message carries more text
            // around it.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => crm.Context.ExecutePluginWith<PluginRemoveSolution>(
                Delete(crm, "pmc_orginfo", "pmc_orginfo_preimage", OrgInfo("CRM MailChimp Integration", "https://crm.vendor.example/other"))));
            Assert.Contains("Unknown organisation.", ex.Message);
        }

        [Fact]
        public void SetPMCOrgInfoInStaging_StoresTheOrgInfo()
        {
            var crm = CrmWithServiceUrl();
            var ctx = crm.NewPluginContext();
            ctx.MessageName = "Create";
            ctx.InputParameters = new ParameterCollection { ["Target"] = OrgInfo("local", "https://crm.example/contoso") };

            crm.Context.ExecutePluginWith<PluginSetPMCOrgInfoInStaging>(ctx);

            // Store.Org finds the record by the same token, so the create call must have sent this
            // CRM's organisation.
            lock (StandIn.Store) Assert.Equal("https://crm.example/contoso", StandIn.Store.Org(Token(crm)).ExternalUrl);

            // An update of the URL alone takes the name from the pre-image.
            ctx = crm.NewPluginContext();
            ctx.MessageName = "Update";
            // The update's Target has a fresh Guid and only the URL. The assertion reads the same
            // Org(Token(crm)) entry, which shows that the record is keyed by organisation and not
            // by the entity id.
            ctx.InputParameters = new ParameterCollection { ["Target"] = new Entity("pmc_orginfo", Guid.NewGuid()) { ["pmc_externalurl"] = "https://crm.example/fabrikam" } };
            ctx.PreEntityImages = new EntityImageCollection { ["pmc_orginfo_preimage"] = OrgInfo("local", "https://crm.example/contoso") };
            crm.Context.ExecutePluginWith<PluginSetPMCOrgInfoInStaging>(ctx);
            lock (StandIn.Store) Assert.Equal("https://crm.example/fabrikam", StandIn.Store.Org(Token(crm)).ExternalUrl);
        }

        [Fact]
        public void SetPMCOrgInfoInStaging_WithoutTheServiceUrlStops()
        {
            // This Crm has no rows at all, so there is no API_URL setting.
            var crm = new Crm();
            var ctx = crm.NewPluginContext();
            ctx.MessageName = "Create";
            ctx.InputParameters = new ParameterCollection { ["Target"] = OrgInfo("local", "https://crm.example/contoso") };

            var ex = Assert.Throws<InvalidPluginExecutionException>(() => crm.Context.ExecutePluginWith<PluginSetPMCOrgInfoInStaging>(ctx));
            // The plug-in's exception wraps another one, and the ResourceNoWebServiceValue text is
            // on that inner exception.
            Assert.Equal(TelriNia.XRT.Resources.Translations.ResourceNoWebServiceValue, ex.InnerException.Message);
        }
    }
}
