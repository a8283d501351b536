using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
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
            IXrmFakedContext context = MiddlewareBuilder.New()
                .AddCrud().AddFakeMessageExecutors()
                .UseCrud().UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
            context.Initialize(new Entity("pow_powerpackconfiguration")
            {
                Id = Guid.NewGuid(),
                ["pow_name"] = "PowerMailChimp",
                ["pow_value"] = Convert.ToBase64String(new byte[128]),
            });
            var pluginContext = context.GetDefaultPluginContext();
            var config = new ConfigurationEntity
            {
                EntityName = "pow_powerpackconfiguration", PrimaryKey = "pow_powerpackconfigurationid",
                POName = "pow_name", PONameValue = "PowerMailChimp", POValue = "pow_value",
            };

            PowerPackConfig result = new PowerPackLoader("PowerMailChimp", config, pluginContext, context.GetOrganizationService()).Load();

            Assert.False(result.Success);
            Assert.False(result.Registered);
            Assert.Equal("Unable to load or register power pack license: Please contact your system administrator.", result.Message);
        }
    }
}
