/*
 * Builds a ConfigurationEntity from the given ConfigEntityInfo, has PowerPackLoader load the power
 * pack under that key with a service running as the calling user, and throws an
 * InvalidPluginExecutionException carrying the loader's message unless the result is both
 * successful and registered, so a plug-in that calls it first stops there.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>Checks the power pack's licence key through PowerPackLoader and stops the plug-in when it fails.</summary>
    public static class LicenseKeyStatus
    {
        public static void ConfirmRegistration(ConfigEntityInfo config, string powerPackCode, IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The key name is the entity name plus id: entity new_config gives new_configid.
            var key = new ConfigurationEntity
            {
                EntityName = config.EntityName, PrimaryKey = config.EntityName + "id",
                POName = config.NameField, PONameValue = config.NameFieldValue, POValue = config.ValueField,
            };
            PowerPackConfig result = new PowerPackLoader(powerPackCode, key, context, factory.CreateOrganizationService(context.UserId)).Load();
            if (!result.Success || !result.Registered)
                throw new InvalidPluginExecutionException(result.Message);
        }
    }
}
