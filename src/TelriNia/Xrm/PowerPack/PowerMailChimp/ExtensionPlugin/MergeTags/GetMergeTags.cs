/*
 * Reads a pipe-delimited parameter string, fetches a Mailchimp list's merge fields through the
 * PowerMailChimp client, and reads the Dynamics mapping records stored for the same list. The
 * mappings are split into those whose entity name matches the requested record type and a count of
 * the others, and all results are packed into one response object serialized to JSON. Failures
 * after the blank-input check are caught and reported inside that JSON through HasError and
 * ErrorDetail instead of being thrown.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.MergeTags
{
    public class GetMergeTags : POExtension
    {
        /// <summary>
        /// Expects pieces such as "MergeType=2|APIKey=k|MailChimpListID=ab12". A piece without '='
        /// throws IndexOutOfRangeException, a repeated key throws in ToDictionary, and an absent
        /// key throws KeyNotFoundException; all are caught and returned as error JSON.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider context, IOrganizationService service)
        {
            var response = new ListMergeTagsResponse();
            try
            {
                // Blank input returns a plain message rather than JSON, so callers must handle
                // both shapes.
                if (string.IsNullOrWhiteSpace(strParams))
                {
                    return "Missing Mailchimp parameters";
                }

                var split = strParams.Split('|');
                var dataParams = split.Select(x => x.Split('='))
                    .ToDictionary(x => x[0], x => x[1]);

                // A non-numeric MergeType throws FormatException, which the catch below reports.
                var type = Convert.ToInt32(dataParams["MergeType"]);
                // The codes are LoadHeader's (1 account, 2 contact, 4 lead), compared in lower case
                // like the entity names. Any other MergeType yields an empty string, which matches
                // only mappings with an empty entity name.
                var mergeType = (type.Equals(1) ? MergeType.ACCOUNT.ToString() :
                    type.Equals(2) ? MergeType.CONTACT.ToString() :
                    type.Equals(4) ? MergeType.LEAD.ToString() : string.Empty).ToLower();
                var apiKey = dataParams["APIKey"];
                var listId = dataParams["MailChimpListID"];

                // The list id is lower-cased for the Mailchimp call, but the Dynamics query below
                // receives it unchanged.
                var mailChimpMergeTags = ListMergeTags(apiKey, listId.ToLower());

                var allCrmMergeTags = GetAllCrmMergeTags(listId, service);
                // Entity names are lower-cased and trimmed before comparing, so a stored " Contact
                // " matches MergeType 2.
                var sameEntityMergeTags = allCrmMergeTags
                    .Where(x => x.EntityName.ToLower().Trim().Equals(mergeType)).ToList();

                // Counts mappings of other entity types. For example, five mappings with three for
                // contacts and MergeType 2 give three selected tags and a count of 2.
                var notSameEntityMergeTagCount = allCrmMergeTags
                    .Where(x => !x.EntityName.ToLower().Trim().Equals(mergeType)).Count();

                response.SelectedEntityMergeTags = sameEntityMergeTags;
                response.NotCrmMergeTagCount = notSameEntityMergeTagCount;
                response.AllCrmMergeTags = allCrmMergeTags;
                response.AllMailChimpMergeTags = mailChimpMergeTags;
                response.HasError = false;
            }
            catch (Exception ex)
            {
                // The response lists are assigned only after every call succeeds, so on error they
                // serialize as null and only ErrorDetail carries the exception message.
                response.HasError = true;
                response.ErrorDetail = ex.Message;
            }
            return JsonConvert.SerializeObject(response);
        }


        private List<TelriNia.PowerMailChimp.ListMergeVarsResults> ListMergeTags(string apiKey, string listId)
        {
            var mailChimp = new TelriNia.PowerMailChimp.PowerMailChimp(apiKey, "false");

            return mailChimp.ListMergeVars(listId);
        }

        /// <summary>
        /// Issues one RetrieveMultiple filtered on the list id and maps each returned record into a
        /// PowerMailChimpEntityMergeTags.
        /// </summary>
        private List<PowerMailChimpEntityMergeTags> GetAllCrmMergeTags(string listId, IOrganizationService service)
        {
            //fetch all mail chimp merge tag mapping from dynamics
            var conditionExpression = new ConditionExpression
            {
                AttributeName = "pmc_mailchimp_list_id",
                Operator = ConditionOperator.Equal,
                Values = { listId },
            };

            var filterExpression = new FilterExpression
            {
                FilterOperator = LogicalOperator.And,
                Conditions = { conditionExpression },
            };

            var queryExpression = new QueryExpression
            {
                EntityName = "pmc_entity_mergetag_mapping",
                Criteria = filterExpression,
                ColumnSet = new ColumnSet("pmc_entity_name",
                    "pmc_mc_merge_tag",
                    "pmc_field_name",
                    "pmc_mailchimp_list_id",
                    "pmc_schema_name")
            };

            var fetchResults = service.RetrieveMultiple(queryExpression);

            var allCrmMergeTags = new List<PowerMailChimpEntityMergeTags>();

            foreach (var entity in fetchResults.Entities)
            {
                // An absent attribute becomes an empty string, so a mapping without an entity name
                // matches only an empty mergeType in Execute.
                allCrmMergeTags.Add(new PowerMailChimpEntityMergeTags
                {
                    GUID = entity.Id,
                    EntityName = entity.Attributes.ContainsKey("pmc_entity_name")  
                        ? entity.GetAttributeValue<string>("pmc_entity_name") : string.Empty,
                    FieldName = entity.Attributes.ContainsKey("pmc_field_name")
                        ? entity.GetAttributeValue<string>("pmc_field_name") : string.Empty,
                    MailChimpListID = entity.Attributes.ContainsKey("pmc_mailchimp_list_id") 
                        ? entity.GetAttributeValue<string>("pmc_mailchimp_list_id") : string.Empty,
                    MergeTag = entity.Attributes.ContainsKey("pmc_mc_merge_tag") 
                        ? entity.GetAttributeValue<string>("pmc_mc_merge_tag") : string.Empty,
                    SchemaName = entity.Attributes.ContainsKey("pmc_schema_name") 
                        ? entity.GetAttributeValue<string>("pmc_schema_name") : string.Empty,
                });
            }
            return allCrmMergeTags;
        }

        /// <summary>
        /// Defines the JSON shape returned by Execute, holding both tag sources, the
        /// entity-filtered mappings and the error state.
        /// </summary>
        internal class ListMergeTagsResponse
        {
            public List<TelriNia.PowerMailChimp.ListMergeVarsResults> AllMailChimpMergeTags { get; set; }
            public List<PowerMailChimpEntityMergeTags> AllCrmMergeTags { get; set; }
            public List<PowerMailChimpEntityMergeTags> SelectedEntityMergeTags { get; set; }
            public Int32 NotCrmMergeTagCount { get; set; }
            [DefaultValue(false)]
            public Boolean HasError { get; set; }
            public String ErrorDetail { get; set; }
        }

        /// <summary>
        /// Holds one Dynamics mapping record, with GUID taken from the record id and the other
        /// properties from its columns.
        /// </summary>
        internal class PowerMailChimpEntityMergeTags
        {
            public Guid GUID { get; set; }
            public string EntityName { get; set; }
            public string MergeTag { get; set; }
            public string FieldName { get; set; }
            public string SchemaName { get; set; }
            public string MailChimpListID { get; set; }
        }
    }
}
