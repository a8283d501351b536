/*
 * Parses "listId=…|contactGuid=…" parameters and checks that the contact's parent account carries
 * an MC group uid. Only then does it ask the cloud service to synchronize the marketing list for
 * that contact, authenticating with an org token built from the plugin context.
 * CheckContactConnection must return an empty string before SyncMarketingListToAzure runs. Any
 * other result is handed straight back as Execute's answer. Every outcome is a string: a skip
 * message, text with an error prefix, or Constants.CloudServiceMessage. An empty string comes back
 * when contactGuid is empty.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using System.ServiceModel;
using System.IO;
using TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC;
using TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.PMC.Cloud;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    /// <summary>
    /// Sends a contact's marketing list synchronization request to the cloud service.
    /// </summary>
    public class SyncMarketingList : POExtension
    {

        public SyncMarketingList()
        {
        }


        /// <summary>
        /// Main Execution
        /// </summary>
        public override string Execute(string strParams, IServiceProvider context, IOrganizationService service)
        {
            // Stays empty when contactGuid is empty, so that case returns an empty string with no
            // query or service call.
            string ret = string.Empty;
            try
            {
                var pluginContext = (IPluginExecutionContext)context.GetService(typeof(IPluginExecutionContext));

                // This throw is inside the try, so it comes back as "MC_Contact_Update_Error:"
                // text rather than as an exception.
                if (string.IsNullOrWhiteSpace(strParams))
                    throw new POExtensionException("Invalid parameters. e.g. listId=<mailchimp lsit id>|contactGuid=<contact guis>");

                // "listId=a1|contactGuid=g1" becomes {listId: a1, contactGuid: g1}. A value keeps
                // only the text between its first and second '='. A pair without '=' throws, and
                // so does a repeated or missing key; the catch below turns each of these into
                // error text.
                var paramarray = strParams.Split('|').Select(a => a.Split('=')).ToDictionary(b => b[0], b => b[1]);
                var mcListId = paramarray["listId"];
                var contactGuid = paramarray["contactGuid"];

                if (!string.IsNullOrEmpty(contactGuid))
                {
                    // new Guid throws on text that is not a GUID, which also ends in the catch
                    // below.
                    string check = CheckContactConnection(service, new Guid(contactGuid));
                    if (!string.IsNullOrWhiteSpace(check))
                        return check;

                    return SyncMarketingListToAzure(new Guid(contactGuid), mcListId, pluginContext);
                }

            }
            catch (Exception exc)
            {
                ret = "MC_Contact_Update_Error:" + exc.Message;
            }
            return ret;
        }


        /// <summary>
        /// Returns a skip message when the contact's account has no MC group, or "Account_Check_Error:"
        /// text if the query fails. Only an empty string lets the caller go on to the sync.
        /// </summary>
        private string CheckContactConnection(IOrganizationService s, Guid contactGuid)
        {
            try
            {
                QueryExpression query = new QueryExpression();
                query.EntityName = "contact";
                query.ColumnSet.AddColumns("contactid", "telrinia_mailchimp_pmc_groupuid");
                // A LinkEntity joins as an inner join by default, so a contact whose parent is not
                // an account with a non-null group uid yields no row.
                LinkEntity link = new LinkEntity();
                link.LinkFromEntityName = "contact";
                link.LinkFromAttributeName = "parentcustomerid";
                link.LinkToEntityName = "account";
                link.LinkToAttributeName = "accountid";
                var groupCondition = new ConditionExpression();
                groupCondition.Operator = ConditionOperator.NotNull;
                groupCondition.AttributeName = "telrinia_mailchimp_pmc_groupuid";

                var condition = new ConditionExpression();
                condition.Operator = ConditionOperator.Equal;
                condition.AttributeName = "contactid";
                // The link keeps the contact's account only when it has an MC group.
                condition.Values.Add(contactGuid);

                var filter = new FilterExpression();
                filter.FilterOperator = LogicalOperator.And;
                filter.Conditions.Add(groupCondition);

                link.LinkCriteria = filter;
                query.LinkEntities.Add(link);

                FilterExpression criteria = new FilterExpression();
                criteria.Conditions.Add(condition);

                // Top-level criteria keep only the contact passed in.
                query.Criteria = criteria;

                EntityCollection contacts = s.RetrieveMultiple(query);

                // No row means the account is not linked, and the sync is skipped.
                if (contacts.Entities == null || contacts.Entities.Count == 0)
                    return "Skipping contact sync, Account for this contact is not linked with MC Group.";
            }
            catch (Exception exception)
            {
                return "Account_Check_Error:" + exception.Message;
            }
            // Empty is the only result that lets Execute go on to the sync.
            return string.Empty;
        }


        /// <summary>
        /// Sends the contact id and org token string to SynchronizeMarketingList at the base URL
        /// plus the list id. The call uses transport security and names a service principal taken
        /// from Constants.KyID. Any exception becomes "Error while processing:" text, so nothing
        /// thrown here reaches Execute's catch.
        /// </summary>
        private string SyncMarketingListToAzure(Guid contactGuid, string mcListId, IPluginExecutionContext pluginContext)
        {
            try
            {
                OrgToken orgToken = new OrgToken(pluginContext.OrganizationId, pluginContext.OrganizationName);

                // The address is the base URL and the list id joined with no separator.
                Uri uri = new Uri(Constants.CloudServiceBaseURL + mcListId);
                var httpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
                var identity = new SpnEndpointIdentity(Constants.KyID);
                var endpoint = new EndpointAddress(uri, identity);
                // TimeSpan(6, 0, 0) is six hours, applied alike to open, close, receive and send.
                httpBinding.OpenTimeout = new TimeSpan(6, 0, 0);
                httpBinding.CloseTimeout = new TimeSpan(6, 0, 0);
                httpBinding.ReceiveTimeout = new TimeSpan(6, 0, 0);
                httpBinding.SendTimeout = new TimeSpan(6, 0, 0);

                MCIntegration2013Client client = new MCIntegration2013Client(httpBinding, endpoint);
                client.SynchronizeMarketingList(contactGuid, orgToken.ToTokenString());

                return Constants.CloudServiceMessage;
            }
            catch (Exception exception)
            {
                return "Error while processing:" + exception.Message;
            }
        }


    }
}
