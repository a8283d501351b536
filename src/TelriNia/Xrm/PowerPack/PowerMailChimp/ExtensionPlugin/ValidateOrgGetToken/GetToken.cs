/*
 * Parses a pipe-separated list of key=value parameters and, for a "validateorg" call, checks that
 * client id and client secret settings exist, then returns JSON holding a token built from the
 * calling organization's id and name. Any exception raised along the way is caught and reported in
 * that same JSON as HasError plus ErrorDetail. Any other call type gets an empty string.
 */
using Newtonsoft.Json;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;
using System.ComponentModel;
using System.Linq;
using System;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.ValidateOrgGetToken
{
	public class GetToken : POExtension
	{
		public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService orgService)
		{
			var result = new TokenResult();

			try
			{


				if (string.IsNullOrWhiteSpace(strParams))
				{
					throw new POExtensionException("Invalid Request Parameters");
				}
				// Input like "CallType=ValidateOrg|A=1" becomes {CallType: ValidateOrg, A: 1}. A
				// pair without '=' or a repeated key throws here, and the catch below turns that
				// into an error result.
				var requestParameters = strParams.Split('|').Select(pair => pair.Split('='))
					.ToDictionary(parameters => parameters[0], parameters => parameters[1]);
				var callType = requestParameters["CallType"];
				// Lower-casing makes the match case-insensitive, so "ValidateOrg" also passes.
				if (callType.ToLower() != "validateorg")
				{
					return string.Empty;
				}
				var clientID = string.Empty;
				var secret = string.Empty;
				var settingsError = RetrieveAddOnSettings(ref clientID, ref secret, orgService);
				if (!string.IsNullOrWhiteSpace(settingsError))
				{
					return settingsError;
				}

				if (string.IsNullOrWhiteSpace(clientID))
					throw new Exception("MailChimp Client ID is Missing");

				if (string.IsNullOrWhiteSpace(secret))
					throw new Exception("MailChimp Client Secret Value is Missing");

				// The token comes from the execution context only after both settings have been
				// confirmed non-blank.
				var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
				result.HasError = false;
				result.Token = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();

			}
			catch (Exception ex)
			{
				result.HasError = true;
				result.ErrorDetail = ex.Message;
			}

			return JsonConvert.SerializeObject(result);
		}

		/// <summary>
		/// Reads every setting definition row without a filter and compares names
		/// case-insensitively; if several rows match, the last one wins. No rows throws, and so
		/// does a row whose name is null, at ToLower.
		/// </summary>
		private string RetrieveAddOnSettings(ref string clientID, ref string secret, IOrganizationService orgService)
		{
			var queryExpression = new QueryExpression();
			queryExpression.EntityName = "powerpack_settingdefinition";
			queryExpression.ColumnSet.AddColumns("powerpack_name", "powerpack_value");

			var collection = orgService.RetrieveMultiple(queryExpression);
			if (collection == null || collection.Entities.Count == 0)
				throw new Exception("API Key not found in CRM System");

			foreach (var entity in collection.Entities)
			{
				if (entity.GetAttributeValue<string>("powerpack_name").ToLower() == "mailchimp_clientid")
					clientID = entity.GetAttributeValue<string>("powerpack_value");
				if (entity.GetAttributeValue<string>("powerpack_name").ToLower() == "mailchimp_clientsecret")
					secret = entity.GetAttributeValue<string>("powerpack_value");
			}
			return string.Empty;
		}

		internal class TokenResult
		{
			[DefaultValue(false)]
			public bool HasError { get; set; }

			public string ErrorDetail { get; set; }

			public string Token { get; set; }
		}
	}
}
