/*
 * Deletes a MailChimp interest group when a listmember record is deleted in the CRM. Execute reads
 * the grouping name, group name and list id from the pre-image, gets the API key through
 * GetAPIKey, asks MailChimp for the list's interest groupings, and deletes the group only when
 * both the grouping and the group match by exact name. GetAPIKey writes through the _logger field,
 * so it depends on Execute having built the logger first. Most failures end as a log entry; only
 * InvalidPluginExecutionException propagates out of Execute.
 */
using System;
using System.Linq;
using System.ServiceModel;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.WebServiceClient;

using TelriNia.Xrm.Common;

using TelriNia.PowerMailChimp;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.InterestGroupDel
{
    public class InterestGroupDel : IPlugin
    {
        #region variables

        #region constants

        private const string ConstPlugin = "MS CRM Marketing Lists";

        #endregion

        /// <summary>
        /// Reassigned on every Execute call and read by GetAPIKey, so it only holds the logger of
        /// the current execution.
        /// </summary>
        private PluginLogger _logger;
        private ITracingService _traceService;

        #endregion

        #region main

        public void Execute(IServiceProvider serviceProvider)
        {
            // get services and tracer
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            _traceService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(context.UserId);

            // Built before the message filter, so the logger exists even for calls that return
            // early.
            _logger = PluginLogger.CreateInstance(new PluginLoggerConfig
                {
                    ConfigEntityName = ParameterName.Entity,
                    ConfigPrimaryAttributeName = ParameterName.PluginConfigurationName,
                    ConfigValueAttributeName = ParameterName.PluginConfigurationValue,

                    LogEntityName = GlobalSettings.Entity_PluginLogName,
                    LogPrimaryAttributeName = ParameterName.PluginConfigurationName,
                    LogLevelAttributeName = GlobalSettings.EntityLog_AttributeLogLevel,
                    LogMessageAttributeName = GlobalSettings.EntityLog_AttributeLogMessage,
                    LogPluginName = GlobalSettings.LogPluginName
                }, service, _traceService);

            // Any other message or entity returns at once, so the plugin does nothing on other
            // steps.
            if (context.MessageName != "Delete" || context.PrimaryEntityName != "listmember")
            {
                return;
            }

            try
            {
                // pre-image of the removed member
                var preImageEntity = context.PreEntityImages[ParameterName.PreImage];

                if (!preImageEntity.Contains(ParameterName.InterestGroupingName) ||
                    !preImageEntity.Contains(ParameterName.InterestGroupName))
                {
                    return;
                }

                string groupingName = preImageEntity[ParameterName.InterestGroupingName].ToString();
                string groupName = preImageEntity[ParameterName.InterestGroupName].ToString();
                // GetAttributeValue yields null when the list id attribute is absent, and that
                // value is passed on to MailChimp as is.
                string listId = preImageEntity.GetAttributeValue<string>(ParameterName.MailChimpListId);

                if (string.IsNullOrWhiteSpace(groupingName) || string.IsNullOrWhiteSpace(groupName))
                {
                    return;
                }

                string apiKey = GetAPIKey(service);
                var pmc = new TelriNia.PowerMailChimp.PowerMailChimp(apiKey, "https://api.mailchimp.com/1.3/");

                // get the interest groupings
                var groupings = pmc.ListInterestGroupings(listId);

                // groupingID stays 0 when no grouping name matches, which the check below treats
                // as not found. Example: with groupings "Region" (ID 12) and "Topic" (ID 7) and
                // groupingName "Topic", groupingID becomes 7 and the loop stops at that first
                // match. The comparison is exact and case-sensitive.
                int groupingID = 0;
                bool groupExists = false;

                foreach (var grouping in groupings)
                {
                    if (grouping.Name.Equals(groupingName))
                    {
                        groupingID = grouping.ID;
                        groupExists = grouping.Groups.Exists(group => group.Name.Equals(groupName));
                        break;
                    }
                }

                if (groupingID <= 0)
                {
                    return;
                }

                if (!groupExists)
                {
                    return;
                }

                // A false result becomes an exception that the general catch below logs but does
                // not rethrow.
                if (!pmc.ListInterestGroupDel(listId, groupName, groupingID))
                {
                    throw new Exception("Unable to delete");
                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> e)
            {
                _logger.Error("Organization Fault error: " + e.Detail);
            }
            catch (InvalidPluginExecutionException pluginException)
            {
                // Only this kind is rethrown, so the "No API Key found" exception that GetAPIKey
                // throws when no rows match reaches the caller of Execute.
                _logger.Error("InvalidPluginExecutionException: " + pluginException.Message);
                throw;
            }
            catch (Exception e)
            {
                _logger.Error("Exception error: " + e.Message);
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Get the API Key from the settings table
        /// </summary>
        private string GetAPIKey(IOrganizationService service)
        {
            _logger.Info("In GetAPIKey");
            // Selects configuration rows whose name column equals the API key setting name. When
            // several rows match, only the first one returned is used.
            var qry = new QueryExpression();
            qry.EntityName = ParameterName.Entity;
            qry.ColumnSet.AddColumns(ParameterName.PluginConfigurationName, ParameterName.PluginConfigurationValue);
            qry.Criteria.AddCondition(new ConditionExpression
                {
                    Operator = ConditionOperator.Equal,
                    AttributeName = ParameterName.PluginConfigurationName,
                    Values = {ParameterName.APIKeyName}
                });
            var results = service.RetrieveMultiple(qry);
            if (results != null)
            {
                if (results.Entities.Count == 0)
                {
                    throw new InvalidPluginExecutionException("No API Key found");
                }

                var row = results.Entities[0];
                if (row.Contains(ParameterName.PluginConfigurationValue))
                {
                    _logger.Info("API Key found!");
                    // The stored value is lowercased before it is handed to the MailChimp client.
                    return row.Attributes[ParameterName.PluginConfigurationValue].ToString().ToLower();
                }
            }

            // Reached when no result came back or the first row lacks the value column. The plain
            // exception thrown here is logged by Execute's general handler and not rethrown.
            _logger.Info("API Key found!");
            throw new Exception("No API Key found");
        }

        #endregion
    }
}
