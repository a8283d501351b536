/*
 * Validates the parameters for a cloud connection check. It returns an empty string on success, or
 * "Error:" followed by the exception message on failure. Execute reads the plugin execution
 * context, requires a non-blank parameter string, parses it into '|'-separated key=value pairs,
 * reads the host entry and builds an organization token. The shown code makes no remote call.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    using Microsoft.Xrm.Sdk;
    using Org.BouncyCastle.Crypto;
    using TelriNia.Xrm.Common;
    using System;
    using System.ServiceModel;
    using System.Collections.Generic;
    using System.Linq;
    using Keys = Consts.POCommonKeys;
    using System.ServiceModel.Description;

    public class CheckCloudConnection : POExtension
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CheckCloudConnection" /> class.
        /// </summary>

        public CheckCloudConnection() : base()
        {

        }
        public override string Execute(string strParams, IServiceProvider context, IOrganizationService service)
        {
            string sResult = string.Empty;
            try
            {
                IPluginExecutionContext executionContext = (IPluginExecutionContext)context.GetService(typeof(IPluginExecutionContext));
                // Unlike in BlastStatus, this exception is thrown inside the try, so a missing
                // parameter is returned as an error string rather than propagated.
                if (string.IsNullOrWhiteSpace(strParams))
                    throw new POExtensionException($"{Keys.Param} {Keys.host}={Keys.value}");
                // A missing host key, a repeated key or a pair without '=' throws here and becomes
                // an "Error:" result.
                Dictionary<string, string> processConfigParam = strParams.Split('|').Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
                var host = processConfigParam[Keys.host];
                OrgToken orgToken = new OrgToken(executionContext.OrganizationId, executionContext.OrganizationName);
                sResult =  string.Empty;
            }
            catch (Exception ex)
            {
                sResult = $"Error:{ex.Message}";
            }

            return sResult;
        }

    }
}
