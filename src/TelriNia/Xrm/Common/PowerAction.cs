using System;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.Common
{
    /// <summary>
    /// The plug-in registered on the PowerAction custom action: it creates the extension that the input parameter
    /// "Extension" names (the full type name of a <see cref="POExtension"/>), runs it with the input parameter
    /// "Params", and puts the string it returns into the output parameter "Result".
    /// </summary>
    public class PowerAction : IPlugin
    {
        public const string ExtensionParameter = "Extension";
        public const string ParamsParameter = "Params";
        public const string ResultParameter = "Result";

        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            string extensionName = context.InputParameters.Contains(ExtensionParameter) ? context.InputParameters[ExtensionParameter] as string : null;
            string strParams = context.InputParameters.Contains(ParamsParameter) ? context.InputParameters[ParamsParameter] as string : null;

            Type type = string.IsNullOrWhiteSpace(extensionName) ? null : typeof(PowerAction).Assembly.GetType(extensionName);
            if (type == null || type.IsAbstract || !typeof(POExtension).IsAssignableFrom(type))
                throw new InvalidPluginExecutionException("No extension named '" + extensionName + "'.");

            POExtension extension = (POExtension)Activator.CreateInstance(type);
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            try
            {
                context.OutputParameters[ResultParameter] = extension.Execute(strParams, serviceProvider, service);
            }
            catch (POExtensionException ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}
