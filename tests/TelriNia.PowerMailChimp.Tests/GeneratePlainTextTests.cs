/*
 * Runs GeneratePlainText from both namespaces on one HTML document and expects the same text from
 * each. It also checks that an empty parameter string and a type that is no extension are both
 * thrown as InvalidPluginExecutionException.
 */
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelriNia.PowerMailChimp.Tests
{
    public class GeneratePlainTextTests
    {
        /// <summary>
        /// The params are JSON with a Contents field holding HTML with a style block, a heading,
        /// inline tags, a br and an entity.
        /// </summary>
        private const string Html = "{\"Contents\":\"<html><head><style>p{color:red}</style></head><body><h1>Sale</h1><p>Dear <b>you</b> <i>all</i>,<br>prices &amp; offers</p></body></html>\"}";

        [Theory]
        [InlineData("TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.GeneratePlainText")]
        [InlineData("TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.GeneratePlainText")]
        public void TurnsHtmlIntoText(string extension)
        {
            JObject result = JObject.Parse(new Crm().RunExtension(extension, Html));

            Assert.False((bool)result["HasError"]);
            // The style text is dropped, the heading ends a line, inline tags vanish, br becomes a
            // newline and &amp; becomes &.
            Assert.Equal("Sale\nDear you all,\nprices & offers", (string)result["Contents"]);
        }

        [Fact]
        public void AnEmptyParameterStringGivesTheExtensionsError()
        {
            var ex = Assert.Throws<InvalidPluginExecutionException>(() =>
                new Crm().RunExtension("TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.GeneratePlainText", ""));

            Assert.Equal("Invalid parameters. e.g. <html content>", ex.Message);
        }

        [Fact]
        public void AnUnknownExtensionIsRefused()
        {
            // OrgToken is a real type but not an extension, so PowerAction refuses it.
            Assert.Throws<InvalidPluginExecutionException>(() => new Crm().RunExtension("TelriNia.Xrm.Common.OrgToken", "x"));
        }
    }
}
