/*
 * Runs the extensions that need only the in-memory CRM through Crm.RunExtension and checks the
 * returned text or JSON and the CRM records afterwards. Some tests seed records or fake
 * relationships and metadata first. Others send empty, blank or missing params and check that the
 * error is either thrown as InvalidPluginExecutionException or returned in the result.
 */
using FakeXrmEasy.Abstractions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using TelriNia.Xrm.Common;
using Xunit;

namespace TelriNia.PowerMailChimp.Tests
{
    /// <summary>The extensions that need only the CRM, run through the PowerAction plug-in.</summary>
    public class CrmExtensionTests
    {
        /// <summary>
        /// E2 and E6 are two namespaces of extensions; some names, such as CheckCloudConnection and
        /// SyncOldBlasts, exist in both and behave differently.
        /// </summary>
        private const string E2 = "TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.";
        private const string E6 = "TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.";

        [Fact]
        public void GetTime_GivesTheStartDayAtTheEndTimeInTheUsersZone()
        {
            var user = new Entity("systemuser", Guid.NewGuid()) { ["timezonecode"] = 110 };
            var zone = new Entity("timezonedefinition", Guid.NewGuid()) { ["timezonecode"] = 110, ["standardname"] = "Europe/Berlin" };
            // Trace: in Berlin in March (UTC+1) the start 06:10Z falls on 2 March and the end
            // 09:30Z is 10:30, so the result begins month 3, day 2, 2018, 10, 30 and the zone
            // name.
            string result = new Crm(user, zone).RunExtension(E2 + "GetTime.GetTime",
                "startdatetime=2018-03-02T06:10:46Z|enddatetime=2018-03-03T09:30:00Z|getuser=" + user.Id);

            Assert.StartsWith("3|2|2018|10|30|Europe/Berlin|", result);
        }

        [Fact]
        public void GetTime_WithoutParametersIsRefused()
        {
            // A single space counts as no parameters and is thrown, not returned.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => new Crm().RunExtension(E2 + "GetTime.GetTime", " "));
            Assert.Equal("Parameters are expected", ex.Message);
        }

        [Fact]
        public void CopyBlast_ClonesTheBlastWithItsListsAndNoStatistics()
        {
            var blast = new Entity("xf_p_blastpostsent", Guid.NewGuid()) { ["cm_v_name"] = "Spring", ["cm_b_subject"] = "B subject", ["cm_n_clicks"] = 7 };
            var other = new Entity("xf_p_blastpostsent", Guid.NewGuid()) { ["cm_v_name"] = "Other" };
            var list1 = new Entity("xf_p_lists", Guid.NewGuid());
            var list2 = new Entity("xf_p_lists", Guid.NewGuid());
            var crm = new Crm(blast, other, list1, list2);
            // Registers the many-to-many relationship so that Associate writes intersect rows
            // whose two id columns the query below reads.
            crm.Context.AddRelationship("xf_p_lists_xf_p_blastpostsent", new XrmFakedRelationship
            {
                IntersectEntity = "xf_p_lists_xf_p_blastpostsent",
                Entity1LogicalName = "xf_p_blastpostsent", Entity1Attribute = "xf_p_blastpostsent_blastpostsent",
                Entity2LogicalName = "xf_p_lists", Entity2Attribute = "xf_p_listsid",
            });
            var relationship = new Relationship("xf_p_lists_xf_p_blastpostsent");
            crm.Service.Associate("xf_p_blastpostsent", blast.Id, relationship, new EntityReferenceCollection { list1.ToEntityReference(), list2.ToEntityReference() });
            // other is also linked to list1, so the copy's lists have to come from blast alone.
            crm.Service.Associate("xf_p_blastpostsent", other.Id, relationship, new EntityReferenceCollection { list1.ToEntityReference() });

            string result = crm.RunExtension(E2 + "CopyBlast", "recieptId=" + blast.Id);

            Assert.StartsWith("Success|", result);
            // The copy is found by the original's name with " - Copy" appended.
            Entity copy = crm.Context.CreateQuery("xf_p_blastpostsent").Single(e => e.GetAttributeValue<string>("cm_v_name") == "Spring - Copy");
            Assert.True(copy.GetAttributeValue<bool>("cm_b_isabcampaign"));
            // The statistic cm_n_clicks (7 on the original) is not carried over.
            Assert.False(copy.Contains("cm_n_clicks"));
            Assert.Equal(blast.Id, copy.GetAttributeValue<EntityReference>("cm_r_campaign").Id);
            var copyLists = crm.Context.CreateQuery("xf_p_lists_xf_p_blastpostsent")
                .Where(i => (Guid)i["xf_p_blastpostsent_blastpostsent"] == copy.Id).Select(i => (Guid)i["xf_p_listsid"]);
            // Both sides are sorted, because the order of the intersect rows is not fixed.
            Assert.Equal(new[] { list1.Id, list2.Id }.OrderBy(g => g), copyLists.OrderBy(g => g));
        }

        [Fact]
        public void Token_IsTheOrganizationsToken()
        {
            var crm = new Crm();
            // The expected token is built from the same organization id and the name "contoso"
            // that NewPluginContext sets.
            string expected = new OrgToken(crm.NewPluginContext().OrganizationId, "contoso").ToTokenString();

            Assert.Equal(expected, crm.RunExtension(E6 + "TokenForSurvey.Token", null));
        }

        [Fact]
        public void GetToken_GivesTheTokenOnlyWithClientIdAndSecret()
        {
            Entity Setting(string name, string value) => new Entity("powerpack_settingdefinition", Guid.NewGuid()) { ["powerpack_name"] = name, ["powerpack_value"] = value };
            var crm = new Crm(Setting("mailchimp_clientid", "id1"), Setting("mailchimp_clientsecret", "s3"));
            JObject result = JObject.Parse(crm.RunExtension(E6 + "ValidateOrgGetToken.GetToken", "CallType=ValidateOrg"));
            Assert.Equal(new OrgToken(crm.NewPluginContext().OrganizationId, "contoso").ToTokenString(), (string)result["Token"]);

            // With the secret missing, the error comes back in the JSON as HasError and
            // ErrorDetail.
            JObject missing = JObject.Parse(new Crm(Setting("mailchimp_clientid", "id1")).RunExtension(E6 + "ValidateOrgGetToken.GetToken", "CallType=ValidateOrg"));
            Assert.True((bool)missing["HasError"]);
            Assert.Equal("MailChimp Client Secret Value is Missing", (string)missing["ErrorDetail"]);
        }

        [Fact]
        public void TemplateSource_AcceptsATemplateIdAndAnswersAMissingOneWithItsJson()
        {
            var crm = new Crm();
            Assert.Equal("", crm.RunExtension(E2 + "TemplateSource", "templateid=42"));

            JObject error = JObject.Parse(crm.RunExtension(E2 + "TemplateSource", "other=1"));
            // A missing templateid is answered with JSON whose second folder holds the
            // dictionary's key-not-found message.
            Assert.Equal("The given key 'templateid' was not present in the dictionary.", (string)error["folders"][1]["code"]);
        }

        [Fact]
        public void CheckCloudConnectionAndSyncOldBlasts_OfThisVersionDoNoRemoteWork()
        {
            var crm = new Crm();
            // This version answers an empty string for any host and an error text when host is
            // absent, and the sync runs with empty params.
            Assert.Equal("", crm.RunExtension(E2 + "CheckCloudConnection", "host=crm.example"));
            Assert.StartsWith("Error:Expected parameters: host=", crm.RunExtension(E2 + "CheckCloudConnection", ""));
            Assert.Equal("Function Executed Successfully", crm.RunExtension(E2 + "SyncOldBlasts.SyncOldBlastsToAzure", ""));
        }

        /// <summary>
        /// Both cleanup extensions are run against a webresource and a workflow record that carry
        /// the name they remove.
        /// </summary>
        [Theory]
        [InlineData("TelriNia.Xrm.PowerPack.PowerMailChimp.RegistrationExtension.POCleanupExtension.PowerMailChimpCleanupExtension", "new_MailChimpIconSmall.gif", "workflow")]
        [InlineData(E2 + "PowerMailChimpCleanupExtension", "pow_poweraction", "workflow")]
        public void Cleanup_RemovesTheNamedComponentsAndLeavesOthers(string extension, string ownName, string ownType)
        {
            var own = new Entity("webresource", Guid.NewGuid()) { ["name"] = ownName };
            var ownOfType = new Entity(ownType, Guid.NewGuid()) { ["name"] = ownName };
            var foreign = new Entity("webresource", Guid.NewGuid()) { ["name"] = "new_other.js" };
            var crm = new Crm(own, ownOfType, foreign);

            JObject result = JObject.Parse(crm.RunExtension(extension, null));

            Assert.Contains("webresource:" + ownName, result["Deleted"].Values<string>());
            // Only the webresource with another name survives, and every record of ownType is
            // gone.
            Assert.Equal(new[] { "new_other.js" }, crm.Context.CreateQuery("webresource").Select(e => (string)e["name"]));
            Assert.Empty(crm.Context.CreateQuery(ownType));
        }
    }
}
