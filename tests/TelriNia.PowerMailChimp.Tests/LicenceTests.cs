/*
 * Loads the PowerMailChimp licence through PowerPackLoader from a configuration record in the
 * in-memory CRM, and expects a stored key of 128 bytes to be refused with Success and Registered
 * false and a fixed message.
 */
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack;
using Xunit;

namespace TelriNia.PowerMailChimp.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void PowerPackLoader_RefusesAStoredKey()
        {
            var crm = new Crm(new Entity("pow_powerpackconfiguration")
            {
                Id = Guid.NewGuid(),
                ["pow_name"] = "PowerMailChimp",
                ["pow_value"] = Convert.ToBase64String(new byte[128]),
            });
            // Tells the loader which entity and fields hold the licence and which name marks the
            // PowerMailChimp row.
            var config = new ConfigurationEntity
            {
                EntityName = "pow_powerpackconfiguration", PrimaryKey = "pow_powerpackconfigurationid",
                POName = "pow_name", PONameValue = "PowerMailChimp", POValue = "pow_value",
            };

            PowerPackConfig result = new PowerPackLoader("PowerMailChimp", config, crm.NewPluginContext(), crm.Service).Load();

            Assert.False(result.Success);
            Assert.False(result.Registered);
            Assert.Equal("Unable to load or register power pack license: Please contact your system administrator.", result.Message);
        }
    }
}
