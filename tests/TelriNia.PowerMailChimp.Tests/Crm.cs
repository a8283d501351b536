using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;

namespace TelriNia.PowerMailChimp.Tests
{
    /// <summary>An in-memory CRM organization (FakeXrmEasy) that runs the product's plug-ins.</summary>
    public class Crm
    {
        public readonly IXrmFakedContext Context;

        /// <summary>Each organization its own id, so that its OrgToken is its own at the shared stand-in.</summary>
        public readonly Guid OrganizationId = Guid.NewGuid();

        /// <summary>The user that the plug-ins run for.</summary>
        public readonly Guid UserId = Guid.NewGuid();

        public Crm(params Entity[] records)
        {
            Context = PluginRunner.Host.Build(OrganizationId, UserId);
            Context.Initialize(records);
        }

        public IOrganizationService Service => Context.GetOrganizationService();

        /// <summary>A CRM whose ProviderURL setting points at a stand-in of its own on this store.</summary>
        public static Crm WithProvider(MailChimpStandIn.Store store, params Entity[] records) =>
            new Crm(records.Append(new Entity("sc_powermailchimp_config", Guid.NewGuid()) { ["sc_name"] = "ProviderURL", ["sc_value"] = StandIn.StartPrivate(store) }).ToArray());

        public XrmFakedPluginExecutionContext NewPluginContext()
        {
            var pluginContext = Context.GetDefaultPluginContext();
            pluginContext.OrganizationName = "contoso";
            pluginContext.OrganizationId = OrganizationId;
            pluginContext.UserId = pluginContext.InitiatingUserId = UserId;
            return pluginContext;
        }

        /// <summary>Runs the PowerAction plug-in with an extension's full type name and its params.</summary>
        public string RunExtension(string extension, string strParams)
        {
            var pluginContext = NewPluginContext();
            pluginContext.MessageName = "pmc_PowerAction";
            pluginContext.InputParameters = new ParameterCollection
            {
                [PowerAction.ExtensionParameter] = extension,
                [PowerAction.ParamsParameter] = strParams,
            };
            Context.ExecutePluginWith<PowerAction>(pluginContext);
            return (string)pluginContext.OutputParameters[PowerAction.ResultParameter];
        }
    }
}
