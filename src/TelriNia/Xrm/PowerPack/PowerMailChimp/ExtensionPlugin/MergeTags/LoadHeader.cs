/*
 * Builds the setup data for merge-tag mapping as one JSON string. After checking the parameters,
 * it reads the stored Mailchimp API key from CRM, fetches that account's lists, and loads
 * labelled, customizable attribute metadata for account, contact and lead. Execute calls the
 * private helpers in that order and copies their results into a _FieldLoader, which is serialized
 * whether the steps succeed or not. A failure in any step is caught and reported through HasError
 * and ErrorDetail rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using TelriNia.PowerMailChimp;
using TelriNia.Xrm.Common;
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.MergeTags
{
    public class LoadHeader: POExtension
    {
        public override string Execute(string strParams, IServiceProvider ServiceProvider, IOrganizationService OrgService)
        {
            var fieldLoader = new _FieldLoader();
            try
            {
                if (string.IsNullOrWhiteSpace(strParams)) throw new Exception("Invalid Parameters");
                // Parameters arrive as "name=value" pairs joined by '|'. A pair without '=' or a
                // repeated name throws, and only the text up to a second '=' is kept, so "a=b=c"
                // gives the value "b".
                var Params = strParams.Split('|').Select(o => o.Split('=')).ToDictionary(s => s[0], s => s[1]);
                var provider = Params["DNSServiceProvider"];
                // Only the exact value "MX" passes; any other value or casing, or a missing
                // DNSServiceProvider pair, ends in the catch below.
                if (provider != "MX") throw new Exception("Invalid Parameters");           
                var APIKey = _getAPIKeyOptions(OrgService);                              

                MCList mailChimpListData = _LoadMailChimpList(APIKey);

                List<_FieldLoader.CRMAttributes> accountEntityMetaData = this._LoadEntityData(Constants.ACCOUNT_ENTITY, OrgService);
                List<_FieldLoader.CRMAttributes> contactEntityMetaData = this._LoadEntityData(Constants.CONTACT_ENTITY, OrgService);
                List<_FieldLoader.CRMAttributes> leadEntityMetaData = this._LoadEntityData(Constants.LEAD_ENTITY, OrgService);                         

                List<_FieldLoader.CRMEntity> entities = new List<_FieldLoader.CRMEntity>();
                // These codes are the MergeType values GetMergeTags maps back to entity names: 1
                // for account, 2 for contact, 4 for lead.
                entities.Add(new _FieldLoader.CRMEntity { EntityName = "account", EntityTypeCode = "1" });
                entities.Add(new _FieldLoader.CRMEntity { EntityName = "contact", EntityTypeCode = "2" });
                entities.Add(new _FieldLoader.CRMEntity { EntityName = "lead", EntityTypeCode = "4" });
               
                fieldLoader.AccountEntityMataData = accountEntityMetaData;
                fieldLoader.ContactEntityMataData = contactEntityMetaData;
                fieldLoader.LeadEntityMataData = leadEntityMetaData;
                fieldLoader.MailChimpListData = mailChimpListData.Data;
                fieldLoader.CRMEntities = entities;              
                fieldLoader.MailChimpAPIKey = APIKey;
            }
            catch (Exception ex)
            {
                // Properties assigned before the failure keep their values, and the rest stay null
                // in the JSON.
                fieldLoader.HasError = true;
                fieldLoader.ErrorDetail = ex.Message;
            }
            return JsonConvert.SerializeObject(fieldLoader);
        }

        private List<_FieldLoader.CRMAttributes> _LoadEntityData(string entityName, IOrganizationService organizationService)
        {
            // With RetrieveAsIfPublished false only published metadata comes back, and
            // EntityFilters.Attributes limits the response to the attribute list.
            RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest()
            {
                EntityFilters = EntityFilters.Attributes,
                LogicalName = entityName,
                MetadataId = new Guid(),
                RetrieveAsIfPublished = false
            };
            RetrieveEntityResponse retrieveEntityResponse = (RetrieveEntityResponse)organizationService.Execute(retrieveEntityRequest);
            var entityMetaData = new List<_FieldLoader.CRMAttributes>();

            foreach (var attribute in retrieveEntityResponse.EntityMetadata.Attributes)
            {
                // Attributes with no label in the user's language, or that are not customizable,
                // are left out.
                if (attribute.DisplayName.UserLocalizedLabel != null && attribute.IsCustomizable.Value.Equals(true))
                {
                    entityMetaData.Add(new _FieldLoader.CRMAttributes
                    {
                        DisplayName = attribute.DisplayName.UserLocalizedLabel.Label,
                        EntityName = retrieveEntityResponse.EntityMetadata.LogicalName,
                        SchemaName = attribute.SchemaName,
                        AttributeType = attribute.AttributeType == null ? string.Empty : attribute.AttributeType.Value.ToString()
                    });
                }
            }
            // The filtered attributes are returned sorted by display name.
            return entityMetaData.OrderBy(x => x.DisplayName).ToList();
        }

        private string _getAPIKeyOptions(IOrganizationService organizationService)
        {
            QueryExpression query = new QueryExpression();
            query.EntityName = "powermcsubscriptionbehaviorsetting";
            // No criteria are set, so every settings record is read.
            query.ColumnSet.AddColumns("powermc_api_key", "powermc_list_id");
            var queryResult = organizationService.RetrieveMultiple(query);
            if (queryResult == null || queryResult.Entities.Count.Equals(0)) throw new POExtensionException("API Key or List Id Not Found");
            string apiKey = string.Empty;
            string listId = string.Empty;

            // Each record is read as a name/value pair: powermc_api_key holds the setting's name,
            // compared in lower case, and powermc_list_id holds its value. When several records
            // carry the same name, the last one read wins.
            foreach (var entity in queryResult.Entities)
            {
                if (entity.GetAttributeValue<string>("powermc_api_key").ToLower() == "powermc_api_key") apiKey = entity.GetAttributeValue<string>("powermc_list_id");
                if (entity.GetAttributeValue<string>("powermc_api_key").ToLower() == "powermc_list_id") listId = entity.GetAttributeValue<string>("powermc_list_id");
            }
            // Both the key setting and the list id setting must be found, though only the key is
            // returned.
            if (string.IsNullOrWhiteSpace(apiKey)) throw new POExtensionException("Invalid API Key =");
            if (string.IsNullOrWhiteSpace(listId)) throw new POExtensionException("API Key or List Id Not Found");
            return apiKey;
        }

        private MCList _LoadMailChimpList(string mailChimpAPIkey)
        {
            var mc = new TelriNia.PowerMailChimp.PowerMailChimp(mailChimpAPIkey, "default");
            return mc.Lists();
        }

        /// <summary>
        /// Shape of the JSON that Execute returns; Newtonsoft serializes the property names exactly
        /// as declared here, so the client must read them with these spellings.
        /// </summary>
        internal class _FieldLoader
        {
            public List<CRMAttributes> AccountEntityMataData { get; set; }

            public List<CRMAttributes> ContactEntityMataData { get; set; }

            public List<CRMAttributes> LeadEntityMataData { get; set; }

            public List<TelriNia.PowerMailChimp.Data> MailChimpListData { get; set; }

            public List<CRMEntity> CRMEntities { get; set; }

            public string MailChimpAPIKey { get; set; }

            [DefaultValue(false)]
            public bool HasError { get; set; }

            public string ErrorDetail { get; set; }

            internal class CRMAttributes
            {
                #region properties

                public string DisplayName { get; set; }

                public string SchemaName { get; set; }

                public string EntityName { get; set; }

                public string AttributeType { get; set; }

                #endregion properties
            }

            internal class CRMEntity
            {
                #region properties

                public string EntityName { get; set; }

                public string EntityTypeCode { get; set; }

                #endregion properties
            }
        }
    }
}
