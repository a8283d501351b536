/*
 * Returns a token string built from the calling plugin context's organization ID and name, or an
 * empty string if reading the context or building the token throws.
 */
using System;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.TokenForSurvey
{
    public class Token : Common.POExtension
    {
        #region Overridden Properties
        public override string Execute(string strParams, IServiceProvider ServiceProvider, IOrganizationService OrgService)
        {

            try
            {
                var ctx = (IPluginExecutionContext)ServiceProvider.GetService(typeof(IPluginExecutionContext));
                return new OrgToken(ctx.OrganizationId, ctx.OrganizationName).ToTokenString();
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }
        #endregion
    }
}
