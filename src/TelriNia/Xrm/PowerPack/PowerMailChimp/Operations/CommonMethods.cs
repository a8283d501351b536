/*
 * Helpers shared by the plug-ins that call the hosted campaign service over WCF. Settings are
 * stored as name/value rows in new_customsetting, and the readers here fetch the API_URL base
 * address and other values from those rows. GetServiceEndpoint turns the base address into a
 * ChannelFactory. A plug-in reads the base URL, builds the factory, creates a channel, makes its
 * call, then hands the channel to CloseChannel. GetExceptionDetails turns exceptions into message
 * text, and GetBpmOrgSettingValue reads the same API_URL name from a second entity.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.XRT.Resources;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Operations
{
    public class CommonMethods
    {
        /// <summary>
        /// Describes where registration data sits: the new_customsetting row whose new_name is
        /// "Power CRM", with its value in new_value. Because the property is expression-bodied,
        /// each read builds a new instance, so a caller that changes one does not affect the next.
        /// </summary>
        internal static ConfigEntityInfo RegistrationConfig =>
            new ConfigEntityInfo
            {
                EntityName = "new_customsetting",
                NameField = "new_name",
                ValueField = "new_value",
                NameFieldValue = "Power CRM"
            };

        /// <summary>
        /// Builds a factory for svcUrl with "/PMCService.svc" appended, so svcUrl is expected
        /// without a trailing slash. The caller owns the factory and must dispose it, as both
        /// delete plug-ins do with using.
        /// </summary>
        internal static ChannelFactory<IPMCService> GetServiceEndpoint(string svcUrl)
        {
            svcUrl = svcUrl + @"/PMCService.svc";

            // The transport is HTTPS only, so the base address must use the https scheme. The size
            // limits are raised to int.MaxValue so that large replies don't fail on WCF's smaller
            // default quotas. KeepAliveEnabled false makes each request open its own connection.
            HttpsTransportBindingElement element = new HttpsTransportBindingElement
            {
                MaxBufferPoolSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                KeepAliveEnabled = false
            };

            // A call with no reply within 30 seconds throws TimeoutException, which
            // GetExceptionDetails handles in its own branch.
            var binding = new CustomBinding(element) { SendTimeout = new TimeSpan(0, 0, 30) };

            var endpointAddress = new EndpointAddress(svcUrl);

            return new ChannelFactory<IPMCService>(binding, endpointAddress);
        }

        /// <summary>
        /// Closes a service channel, or aborts it when it has faulted, as closing it would throw.
        /// </summary>
        internal static void CloseChannel(object channel)
        {
            // The argument must be a proxy created by a ChannelFactory, since such proxies
            // implement IClientChannel; any other object makes this cast throw
            // InvalidCastException.
            var client = (IClientChannel)channel;
            if (client.State == CommunicationState.Faulted) client.Abort(); else client.Close();
        }

        /// <summary>
        /// Copies three known settings into the ref arguments, matching names case-insensitively. A
        /// ref argument with no matching row keeps the value the caller passed in, and with
        /// duplicate names the last row read wins. Returns an empty string on success or the
        /// resource message when there are no rows, so callers test the result rather than catch an
        /// exception.
        /// </summary>
        internal static string GetConfigurationEntityValues(ref string mailChimpAPIKey, ref int defaultRecipientLimit, ref string mailChimpCampaignIdField, IOrganizationService service)
        {
            QueryExpression queryConfigEntity = new QueryExpression("new_customsetting");
            queryConfigEntity.ColumnSet.AddColumns("new_name", "new_value");

            var resultCollection = service.RetrieveMultiple(queryConfigEntity);

            if (resultCollection == null || resultCollection.Entities.Count.Equals(0))
            {
                return Translations.ResourceNoEntityConfigValue;
            }

            foreach (var configValue in resultCollection.Entities)
            {
                // Each row must have a new_name, because ToLower is called on it for every row.
                if (configValue.GetAttributeValue<string>("new_name").ToLower() == "mailchimp_api_key") // Lookup MailChimp API key from Power CRM settings
                    mailChimpAPIKey = configValue.GetAttributeValue<string>("new_value");

                if (configValue.GetAttributeValue<string>("new_name").ToLower() == "mailchimp_campaign_id_field")
                    mailChimpCampaignIdField = configValue.GetAttributeValue<string>("new_value");

                if (configValue.GetAttributeValue<string>("new_name").ToLower() == "recipient_limit(in_hours)")
                {
                    // The value is stored as text: "24" gives 24, while an empty or non-numeric
                    // value such as "abc" gives 0.
                    if (!int.TryParse(configValue.GetAttributeValue<string>("new_value"), out defaultRecipientLimit))
                    {
                        defaultRecipientLimit = 0;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns new_value from the first new_customsetting row named API_URL, which is the base
        /// address GetServiceEndpoint expects. It returns an empty string when there is no such row
        /// or the value is null. Any query failure is rethrown as InvalidPluginExecutionException,
        /// with the resource text followed by the original message.
        /// </summary>
        internal static string GetConfigurationEntityValue(IOrganizationService service)
        {
            DataCollection<Entity> queryCollection = null;
            string retVal = string.Empty;
            try
            {
                var fetch = $@"<fetch version='1.0' mapping='logical' output-format='xml-platform' distinct='false'>
                  <entity name='new_customsetting'>
                    <attribute name='new_value' />
                    <filter type='and'>
                      <condition attribute='new_name' operator='eq' value='API_URL' />
                    </filter>
                  </entity>
                </fetch>";

                queryCollection = service.RetrieveMultiple(new FetchExpression(fetch)).Entities;

                if (queryCollection != null && queryCollection.Count > 0)
                {
                    // Retrieve API_URL Value
                    retVal = (queryCollection[0].Contains("new_value") && queryCollection[0].Attributes["new_value"] != null) ? queryCollection[0].Attributes["new_value"].ToString() : string.Empty;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(Translations.ResourceNoData + ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// Makes sure that the base URL of the hosted service (the API_URL setting) is there before a plug-in calls
        /// the service; without it the plug-in stops with the resource message.
        /// </summary>
        internal static void SetBaseCrmUrlSetting(System.IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs as the calling user (context.UserId), so that user's access decides
            // whether the row can be read. A value of only whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(GetConfigurationEntityValue(factory.CreateOrganizationService(context.UserId))))
                throw new InvalidPluginExecutionException(Translations.ResourceNoWebServiceValue);
        }

        /// <summary>
        /// The client CRM's URL (the CLIENT_CRM_URL setting), or an empty string when there is none.
        /// </summary>
        internal static string GetClientCrmUrlSetting(IOrganizationService service)
        {
            var query = new QueryByAttribute("new_customsetting") { ColumnSet = new ColumnSet("new_value") };
            query.AddAttributeValue("new_name", "CLIENT_CRM_URL");
            var rows = service.RetrieveMultiple(query).Entities;
            // A matching row whose new_value is null also yields an empty string, so callers only
            // need to test for emptiness.
            return rows.Count > 0 ? rows[0].GetAttributeValue<string>("new_value") ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// The API_URL value of the bpm setting entity: the first row's value, or an empty string.
        /// </summary>
        internal static string GetBpmOrgSettingValue(IOrganizationService service) {
            DataCollection<Entity> queryCollection = null;
            string retVal = string.Empty;
            try {
                var fetch = $@"<fetch version='1.0' mapping='logical' output-format='xml-platform' distinct='false'>
                  <entity name='telrinia_bpm_org_setting'>
                    <attribute name='telrinia_value' />
                    <filter type='and'>
                      <condition attribute='telrinia_name' operator='eq' value='API_URL' />
                    </filter>
                  </entity>
                </fetch>";

                queryCollection = service.RetrieveMultiple(new FetchExpression(fetch)).Entities;

                if (queryCollection != null && queryCollection.Count > 0) {
                    // Retrieve API_URL Value
                    retVal = (queryCollection[0].Contains("telrinia_value") && queryCollection[0].Attributes["telrinia_value"] != null) ? queryCollection[0].Attributes["telrinia_value"].ToString() : string.Empty;
                }
            } catch (Exception) {
                // Unlike GetConfigurationEntityValue, a failure here surfaces as
                // InvalidMessageContractException with only the resource text and without the
                // original message. A catch for InvalidPluginExecutionException won't take it.
                throw new InvalidMessageContractException(Translations.ResourceNoData);
            }
            return retVal;
        }

        /// <summary>
        /// Hands LicenseKeyStatus.ConfirmRegistration the same descriptor that RegistrationConfig
        /// returns, together with the prefix "pmc_". The outcome is decided inside that call.
        /// </summary>
        internal static void ValidateMailChimpConfigurations(System.IServiceProvider serviceProvider)
        {
            LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo
            {
                EntityName = "new_customsetting",
                NameField = "new_name",
                ValueField = "new_value",
                NameFieldValue = "Power CRM"
            }, "pmc_", serviceProvider);
        }

        /// <summary>
        /// Types are compared exactly with GetType, so a subclass of TimeoutException or of the
        /// fault type falls to the last branch and gives only its Message. Example: a
        /// TimeoutException "t" with inner exception "i" gives "\n Error message: t --- i", while
        /// any other exception "x" gives just "x".
        /// </summary>
        internal static string GetExceptionDetails(Exception ex)
        {
            string exceptionDetail = "";
            if (ex.GetType().Equals(typeof(FaultException<OrganizationServiceFault>)))
            {
                FaultException<OrganizationServiceFault> serviceFaultEx = (FaultException<OrganizationServiceFault>)ex;
                exceptionDetail = exceptionDetail + "\n Error message: " + serviceFaultEx.Detail.Message;
                if (serviceFaultEx.Detail.InnerFault != null)
                {
                    exceptionDetail = exceptionDetail + @" --- " + serviceFaultEx.Detail.InnerFault.Message;
                }
            }
            else if (ex.GetType().Equals(typeof(TimeoutException)))
            {
                TimeoutException timeoutEx = (TimeoutException)ex;
                exceptionDetail = exceptionDetail + "\n Error message: " + timeoutEx.Message;
                if (timeoutEx.InnerException != null)
                {
                    exceptionDetail = exceptionDetail + @" --- " + timeoutEx.InnerException.Message;
                }
            }
            else
            {
                exceptionDetail += ex.Message;
            }
            return exceptionDetail;
        }
    }
}
