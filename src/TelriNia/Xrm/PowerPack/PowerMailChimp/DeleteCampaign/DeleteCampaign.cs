/*
 * Deletes a Mailchimp campaign for a power_campaigns record, using the Mailchimp campaign id
 * stored in the record's pre-image. Execute checks the entity name and the pre-image, then builds
 * the organization service and logger before it calls ProcessContext. ProcessContext reads the id
 * and, if there is one, gets the API key through GetApiKey and calls CampaignDelete. The
 * thread-static logger and tracer are set in Execute and read by the other two methods, so those
 * methods must run only after Execute has set them on the same thread.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using TelriNia.PowerMailChimp;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.DeleteCampaign
{
    public class DeleteCampaign : IPlugin
    {
        // One per thread: the host may run one cached instance for several executions at once.
        [ThreadStatic]
        private static PluginLogger _logger;
        [ThreadStatic]
        private static ITracingService _tracer;

        public DeleteCampaign()
        {}

        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Only the entity name is checked here; which message triggered the plugin is not
            // tested.
            if (context.PrimaryEntityName != "power_campaigns")
            {
                throw new InvalidPluginExecutionException("This plugin should be run during updates of campaigns only");
            }

            // The pre-image must be registered under the alias "image", because ProcessContext
            // reads it by that key.
            if (context.PreEntityImages.Contains("image") == false)
            {
                throw new InvalidPluginExecutionException("This plugin needs a pre-image for the campaign to process and cannot proceed without it");
            }

            _tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the user who triggered the event, so the configuration query in
            // GetApiKey runs with that user's rights.
            var service = factory.CreateOrganizationService(context.UserId);

            _logger = PluginLogger.CreateInstance(new PluginLoggerConfig()
            {
                ConfigEntityName = "power_xrmconfigurations",
                ConfigPrimaryAttributeName = "power_name",
                ConfigValueAttributeName = "power_value",
                LogEntityName = "power_xrmlogentry",
                LogPrimaryAttributeName = "power_name",
                LogLevelAttributeName = "power_level",
                LogMessageAttributeName = "power_message",
                LogPluginName = "TelriNia.Xrm.PowerPack.PowerMailChimp.DeleteCampaign"
            }, service, _tracer);

            // Organization service faults and all other exceptions are logged and swallowed, so
            // the platform operation goes on. Only InvalidPluginExecutionException is rethrown,
            // which makes the platform fail the operation. The plain Exception from GetApiKey
            // lands in the last catch, so a missing API key is only logged.
            try
            {
                _logger.Info("Execute is called.");

                ProcessContext(context, service);

                _logger.Info("Execute is finished");
            }
            catch(FaultException<OrganizationServiceFault> ex)
            {
                _logger.Error("Error On Execute - " + ex.Detail.ToString());
            }
            catch(InvalidPluginExecutionException iex)
            {
                _logger.Error("InvalidPluginExecutionException On Execute - " + iex.Message);
                throw iex;
            }
            catch(Exception ex)
            {
                _logger.Error("Error On Execute - " + ex.Message);
            }
        }

        private void ProcessContext(IPluginExecutionContext context, IOrganizationService service)
        {
            _logger.Info("ProcessContext is called.");

            string campaignId = string.Empty;

            var preImage = context.PreEntityImages["image"];

            // The attribute can be missing from the image or present with a null value; both leave
            // campaignId empty.
            if (preImage.Contains("power_mailchimpid") && preImage["power_mailchimpid"] != null)
            {
                campaignId = preImage["power_mailchimpid"].ToString();
            }

            // An empty or whitespace id makes no Mailchimp call and no configuration query.
            if (string.IsNullOrWhiteSpace(campaignId))
            {
                _logger.Info("Nothing to process. Exiting.");

                _logger.Info("ProcessContext is finished.");
            }
            else
            {
                string apiKey = GetApiKey(service);

                TelriNia.PowerMailChimp.PowerMailChimp pmc = new TelriNia.PowerMailChimp.PowerMailChimp(apiKey,"2.0");

                _logger.Info("Deleting campaign");
                var deleted = pmc.CampaignDelete(campaignId);
                _logger.Info("Delete campaign returned");

                _logger.Info("ProcessContext is finished.");

                // A false result is only logged at Info level and not raised, so the record
                // operation continues either way.
                if (deleted == true)
                {
                    _logger.Info("Mailchimp campaign with id " + campaignId +
                        " successfully deleted.");
                }
                else
                {
                    _logger.Info("Mailchimp campaign with id " + campaignId +
                        " could not be deleted.");
                }
            }

        }

        private string GetApiKey(IOrganizationService service)
        {
            _logger.Info("GetApiKey is called.");

            // Looks up the configuration row whose power_name is power_mailchimpapikey. No sort
            // order is set, so if several rows match, whichever the service returns first is used.
            var qe = new QueryExpression();
            qe.EntityName = "power_xrmconfigurations";
            qe.ColumnSet.AddColumns("power_name", "power_value");

            var condition = new ConditionExpression();
            condition.Operator = ConditionOperator.Equal;
            condition.AttributeName = "power_name";
            condition.Values.Add("power_mailchimpapikey");

            qe.Criteria.AddCondition(condition);

            var ec = service.RetrieveMultiple(qe);
            // No matching row and a row without power_value both end in the same exception. A null
            // collection skips straight to the final throw.
            if(ec!=null)
            {
                if(ec.Entities.Count==0)
                {
                    throw new Exception("The api key could not be retrieved");
                }

                var config = ec[0];

                if (config.Contains("power_value"))
                {
                    _logger.Info("GetApiKey is finished.");
                    // The stored key is lower-cased before it is handed to the Mailchimp client.
                    return config.Attributes["power_value"].ToString().ToLower();
                }
            }
            
            _logger.Info("GetApiKey is finished.");
            throw new Exception("The api key could not be retrieved");
        }
    }

}
