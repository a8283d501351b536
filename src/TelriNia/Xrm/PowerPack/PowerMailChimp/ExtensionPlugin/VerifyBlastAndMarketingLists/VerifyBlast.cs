/*
 * Prepares a campaign for a blast. It reads CampaignID and blastEntityGuid from pipe-separated
 * parameters, loads an API key from the add-on setting and fetches the campaign. It refuses a
 * campaign that is sending or sent, and unschedules a scheduled one. It then reads the detail rows
 * linked to the given list record, looks up the "tag" interest grouping for the list id found in
 * those rows, and replaces the campaign's segment conditions with one notmember condition over the
 * rows' interest names. An empty string means success; any other return value is a message.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.PowerMailChimp;
using TelriNia.Xrm.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using TelriNia.PowerMailChimp.Types.Campaign;
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.VerifyBlastAndMarketingLists
{
	public class VerifyBlast : POExtension
	{
		public override string Execute(string strParams, IServiceProvider context, IOrganizationService service)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(strParams)) throw new POExtensionException("Invalid Request Parameters");
				// Same key=value parsing as the token extension. A missing CampaignID or
				// blastEntityGuid key throws KeyNotFoundException, and the general catch returns
				// its message.
				var requestParameters = strParams.Split('|').Select(pair => pair.Split('='))
					.ToDictionary(parameters => parameters[0], parameters => parameters[1]);
				var campaignID = requestParameters["CampaignID"];

				if (string.IsNullOrWhiteSpace(campaignID)) return "Campaign ID value is missing";
				// A value that is not a Guid throws FormatException, which is returned as the
				// message.
				var blastEntityGuid = new Guid(requestParameters["blastEntityGuid"]);

				// get api key
				var apiKey = RetrieveAPIKey(service);
				if (string.IsNullOrWhiteSpace(apiKey)) return "API Key not found in CRM System";

				var mailChimpListId = string.Empty;
				var pm = new TelriNia.PowerMailChimp.PowerMailChimp(apiKey, "dc");
				var campaignsDataItems = RetrieveCampaigns(apiKey, "dc", campaignID, pm);

				if (campaignsDataItems.Count == 0)
					return @"No record found in CRM with request campaign id";
				// Only the first campaign returned is checked; one that is sending or sent is
				// left untouched.
				if (campaignsDataItems[0].Status == Status.Sending || campaignsDataItems[0].Status == Status.Sent)
					return "Campaign is in progress";
				// call unschedule method
				if (campaignsDataItems[0].Status == Status.Schedule)
				{
					// Unscheduling happens before the CRM rows are read, so a later early return
					// or failure leaves the campaign unscheduled.
					var campaignResult = pm.CampaignUnSchedule(campaignID);
					if (!campaignResult.Success) return campaignResult.Message;
				}
				/*retrieve list of entities */
				var crmEntityValues = RetrieveCRMEntityValues(blastEntityGuid, ref mailChimpListId, service);

				// mailChimpListId was filled by the CRM query with the last row's MailChimp list id; it stays empty
				// when no rows came back.
				var interestGrouping = RetrieveInterestGrouping(mailChimpListId, pm);
				// A grouping id of 0 is used when no grouping named "tag" is found.
				var groupingId = interestGrouping != null ? interestGrouping.ID : 0;

				/* add conditions to campaign*/
				if (crmEntityValues.Count < 1) return "No Members found in list";
				UpdateCampaign(crmEntityValues, groupingId, campaignID, pm);
				return string.Empty;
			}
			catch (POExtensionException ex)
			{
				// Both catch blocks return the exception text as the result instead of rethrowing.
				return ex.Message;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		/// <summary>
		/// Only the first row named PowerMailChimp_AddOn is used. Its value is lower-cased, and the
		/// result is empty when there is no row or the row has no value.
		/// </summary>
		private string RetrieveAPIKey(IOrganizationService service)
		{
			var apiKey = string.Empty;

			//1.Retrieve API Key
			QueryExpression queryExpression = new QueryExpression();
			queryExpression.EntityName = "powerpack_settingdefinition";
			queryExpression.ColumnSet.AddColumns("powerpack_name", "powerpack_value");
			//query settings for the add-on setting
			var condition = new ConditionExpression();
			condition.Operator = ConditionOperator.Equal;
			condition.AttributeName = "powerpack_name";
			condition.Values.Add("PowerMailChimp_AddOn");

			queryExpression.Criteria.AddCondition(condition);
			var collection = service.RetrieveMultiple(queryExpression);
			if (collection != null && collection.Entities.Count > 0)
			{
				var entity = collection[0];
				if (entity.Contains("powerpack_value"))
				{
					apiKey = entity.Attributes["powerpack_value"].ToString().ToLower();
				}
			}
			return apiKey;
		}

		/// <summary>
		/// A null reply or null Data yields an empty list, which Execute reports as "no record
		/// found".
		/// </summary>
		private List<CampaignsDataItem> RetrieveCampaigns(string apiKey, string dc, string campaignID, TelriNia.PowerMailChimp.PowerMailChimp pm)
		{
			var data = new List<CampaignsDataItem>();
			var campaigns = pm.Campaigns(campaignID);

			if (campaigns != null && campaigns.Data != null)
			{
				foreach (var campaigndata in campaigns.Data)
				{
					data.Add(campaigndata);
				}
			}
			return data;
		}

		private List<SegmentCondition> RetrieveSegmentCondition(string campaignID, TelriNia.PowerMailChimp.PowerMailChimp pm)
		{

			var campaigns = pm.Campaigns(campaignID);
			if (campaigns.Data[0].SegmentOpts == null)
				return null;
			if (campaigns.Data[0].SegmentOpts.Conditions == null)
				return null;
			return campaigns.Data[0].SegmentOpts.Conditions;
		}

		/*retrieve list of entities */
		private Dictionary<Guid, string> RetrieveCRMEntityValues(Guid blastEntityGuid, ref string mailChimpListId, IOrganizationService service)
		{
			// The link entity acts as a join, keeping only detail rows whose pm_listid points to
			// the list record with the given id.
			var queryExpression = new QueryExpression
			{
				EntityName = "pm_mailchimplistdetail",
				ColumnSet =
					{
						Columns = { "pm_listid", "pm_listdetailid", "pm_interestingname" }
					},
				LinkEntities = {
						new LinkEntity {
							LinkFromEntityName = "pm_mailchimplistdetail",
							LinkFromAttributeName = "pm_listid",
							LinkToEntityName = "list",
							LinkToAttributeName = "listid",
							LinkCriteria = new FilterExpression {
								FilterOperator = LogicalOperator.And,
								Conditions =
								{
									new ConditionExpression {
										Operator = ConditionOperator.Equal,
										AttributeName = "listid",
										Values = {blastEntityGuid}
									}
								}
							}
						}
					},
				Criteria = new FilterExpression
				{
					FilterOperator = LogicalOperator.And,
					Conditions =
					{
						new ConditionExpression {
							Operator = ConditionOperator.NotNull,
							AttributeName = "pm_mailchimplistdetailid"
						}
					}
				}

			};
			var entityCol = service.RetrieveMultiple(queryExpression);

			// Keyed by detail row, so each row of the list adds its interest name.
			var memberListColl = new Dictionary<Guid, string>();
			foreach (var entity in entityCol.Entities)
			{
				// This is overwritten on each pass, so the out value comes from the last row.
				mailChimpListId = entity.GetAttributeValue<string>("pm_listdetailid");
				var entityGUID = entity.Id;
				var entityName = entity.GetAttributeValue<string>("pm_interestingname");
				memberListColl.Add(entityGUID, entityName);
			}

			return memberListColl;
		}

		/* retrieving interest grouping*/
		private InterestGrouping RetrieveInterestGrouping(string listId, TelriNia.PowerMailChimp.PowerMailChimp pm)
		{
			var listInterestGroupings = pm.ListInterestGroupings(listId);
			// Matching is case-sensitive, and Find returns null when nothing matches.
			return listInterestGroupings.Find(x => x.Name.Equals("tag"));

		}

		/*update campaign*/
		private void UpdateCampaign(Dictionary<Guid, string> crmEntityValues, int groupingId, string campaignID, TelriNia.PowerMailChimp.PowerMailChimp pm)
		{
			var conditions = new List<SegmentCondition>();
			var value = string.Empty;

			// Create campaign segment conditions
			foreach (var item in crmEntityValues)
			{
				// Builds one space-separated value, e.g. "a " and "b" give "a b"; a null interest name
				// throws on Trim.
				value = !string.IsNullOrWhiteSpace(value) ? value + " " + item.Value.Trim() : item.Value.Trim();
			}

			// The list always holds exactly this one condition, with the grouping id turned into
			// text, for example 0 becomes "0".
			conditions.Add(new SegmentCondition(groupingId.ToString(), "notmember", value));

			// The update sends the conditions as a dictionary keyed by their match.
			var options = new Dictionary<Match, List<SegmentCondition>> { { Match.OR, conditions } };

			// Update campaign segment options
			var updateReply = pm.CampaignUpdate(campaignID, "conditions", options);
			// A false reply or an error object is the service's refusal, which Execute returns.
			var reply = Newtonsoft.Json.Linq.JToken.Parse(updateReply);
			// A reply that is not JSON throws while parsing; Execute catches that and returns the
			// parser's message.
			if (reply.Type == Newtonsoft.Json.Linq.JTokenType.Boolean ? !(bool)reply : reply.SelectToken("error") != null)
				throw new Exception("Unable to update the campaign's segment conditions: " + updateReply);

		}
	}
}
