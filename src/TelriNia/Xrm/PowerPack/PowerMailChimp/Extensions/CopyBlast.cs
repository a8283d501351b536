/*
 * Copies one xf_p_blastpostsent record named in a pipe-delimited parameter string, then links the
 * copy to the same lists as the source and, if lists were linked and the source had A/B content,
 * flags the copy as an A/B campaign. Execute runs the steps in order: CreateNewCampaign inserts
 * the clone, AssignSendingTargets copies the list links, and MakeItAsABCampaign updates the flag.
 * Every failure is turned into a status string instead of being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    public class CopyBlast : POExtension
    {
        public override string Execute(string strParams, System.IServiceProvider serviceProvider, IOrganizationService service)
        {
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            try
            {
                // A blank parameter string throws POExtensionException, which the first catch
                // turns into the Context_not_Supported prefix.
                if (string.IsNullOrWhiteSpace(strParams))
                {
                    throw new POExtensionException("No Params has found!");
                }
                tracer.Trace("CopyBlast Logging..");
                // Parses "key=value" pairs separated by '|', e.g. "recieptId=<guid>|mode=x" gives
                // two entries. A pair without '=' or a repeated key throws here, and a missing
                // recieptId key throws on the next line. All of these end in the Fatal_Error
                // prefix.
                var strPrms = strParams.Split('|').Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
                var recieptId = new Guid(strPrms["recieptId"]);
                tracer.Trace("blastId: " + recieptId.ToString());
                var postDetail = service.Retrieve("xf_p_blastpostsent", recieptId, new ColumnSet(true));
                tracer.Trace("cm_xxx_BlastPostSent(" + recieptId.ToString() + ") retrieved.");
                // The copy counts as A/B unless both the B subject and the B HTML content are
                // blank. A non-blank value in either field keeps the flag true.
                var isABCampaign = true;
                if (string.IsNullOrWhiteSpace(postDetail.GetAttributeValue<string>("cm_b_subject")) &&
                    string.IsNullOrWhiteSpace(postDetail.GetAttributeValue<string>("cm_b_htmlcontent")))
                    isABCampaign = false;
                var newCampaignId = CreateNewCampaign(postDetail, service, tracer);
                var isAssociated = AssignSendingTargets(recieptId, newCampaignId, service, tracer);
                // The A/B flag is written only after list links were made, so a copy with no lists
                // stays a plain campaign.
                if (isAssociated && isABCampaign)
                {
                    MakeItAsABCampaign(newCampaignId, service, tracer);
                }
                var result = "Target entity logical name is " + postDetail.LogicalName + ", and new entity id is " + newCampaignId.ToString() + ".";
                // On success the caller receives "Success|<message>|", with a trailing separator.
                return "Success|" + result + "|";
            }
            catch (POExtensionException ex)
            {
                return "Context_not_Supported_for_this_context|" + ex.Message;
            }
            catch (Exception ex)
            {
                return "Fatal_Error_has_occured|" + ex.Message;
            }
        }
        private Guid CreateNewCampaign(Entity sourceCampaign, IOrganizationService service, ITracingService tracer)
        {
            tracer.Trace("Creating new campaign..");
            // The source id is kept before the Id is overwritten, because the copy's cm_r_campaign
            // must point back to the original.
            var preBlastId = sourceCampaign.Id;
            sourceCampaign.Id = new Guid();
            // Dropping the primary-key attribute stops Create from reusing the source record's
            // key.
            sourceCampaign.Attributes.Remove(sourceCampaign.LogicalName + "id");

            // A null name still yields " - Copy", since string concatenation treats null as empty.
            sourceCampaign["cm_v_name"] = sourceCampaign.GetAttributeValue<string>("cm_v_name") + " - Copy";
            sourceCampaign["cm_v_campaignname"] = sourceCampaign.GetAttributeValue<string>("cm_v_campaignname") + " - Copy";
            sourceCampaign["cm_r_campaign"] = new EntityReference(sourceCampaign.LogicalName, preBlastId);

            // Recipient counts, A/B test settings, sender fields, send time and delivery
            // statistics are removed so the copy does not inherit them from the sent original.
            sourceCampaign.Attributes.Remove("cm_n_recipientscount");
            sourceCampaign.Attributes.Remove("cm_n_abtesting_winneralgorithm");
            sourceCampaign.Attributes.Remove("cm_n_abtesting_duration");
            sourceCampaign.Attributes.Remove("cm_n_bounced");
            sourceCampaign.Attributes.Remove("cm_n_abtesting_splitpercentage");

            sourceCampaign.Attributes.Remove("cm_v_archiveurl");
            sourceCampaign.Attributes.Remove("cm_v_fromname");
            sourceCampaign.Attributes.Remove("cm_v_fromemail");
            sourceCampaign.Attributes.Remove("cm_v_emails_sent");
            sourceCampaign.Attributes.Remove("cm_v_send_time");

            sourceCampaign.Attributes.Remove("cm_b_analytics_goalconversion");
            sourceCampaign.Attributes.Remove("cm_v_analytics_google");
            sourceCampaign.Attributes.Remove("cm_v_emails_sent");
            sourceCampaign.Attributes.Remove("cm_n_opens_total");
            sourceCampaign.Attributes.Remove("cm_n_unsubscriptions");
            sourceCampaign.Attributes.Remove("cm_n_clicks");
            sourceCampaign.Attributes.Remove("cm_n_bounces_hard");
            sourceCampaign.Attributes.Remove("cm_n_bounces_soft");
            sourceCampaign.Attributes.Remove("cm_n_forwards_count");
            sourceCampaign.Attributes.Remove("cm_n_forwards_opens");
            sourceCampaign.Attributes.Remove("cm_n_abusereports");

            var recordId = service.Create(sourceCampaign);
            tracer.Trace("CM BlastPostSent record cloned(new id :" + recordId.ToString() + ") successfully");
            return recordId;
        }

        /// <summary>
        /// Returns true only when at least one list was associated with the new record. Execute
        /// relies on this value to decide whether to set the A/B flag.
        /// </summary>
        private bool AssignSendingTargets(Guid preSendingBlastId, Guid recordId, IOrganizationService service, ITracingService tracer)
        {
            tracer.Trace("System is tracing target lists..");
            var query = new QueryExpression()
            {
                EntityName = "xf_p_blastpostsent"
            };
            // The filter sits on the link criteria, so the join to the intersect table limits the
            // rows to links whose blast column equals the source id. Each returned row stands for
            // one linked list.
            query.ColumnSet.AddColumns("xf_p_blastpostsent_blastpostsent", "xf_l_lists_xf_p_blastpostsent", "xf_o_lists_xf_p_blastpostsent");
            var listLink = new LinkEntity();
            listLink.LinkFromEntityName = "xf_p_blastpostsent";
            listLink.LinkFromAttributeName = "xf_p_blastpostsentid";
            listLink.LinkToEntityName = "xf_p_lists_xf_p_blastpostsent";
            listLink.LinkToAttributeName = "xf_p_blastpostsent_blastpostsent";
            listLink.Columns = new ColumnSet("xf_p_listsid");
            listLink.EntityAlias = "list";
            var listCondition = new ConditionExpression();
            listCondition.Operator = ConditionOperator.NotNull;
            listCondition.AttributeName = "xf_p_lists_xf_p_blastpostsentid";
            var blastCondition = new ConditionExpression();
            blastCondition.Operator = ConditionOperator.Equal;
            blastCondition.AttributeName = "xf_p_blastpostsent_blastpostsent";
            blastCondition.Values.Add(preSendingBlastId);
            var listFilter = new FilterExpression();
            listFilter.FilterOperator = LogicalOperator.And;
            listFilter.Conditions.Add(listCondition);
            listFilter.Conditions.Add(blastCondition);
            listLink.LinkCriteria = listFilter;
            query.LinkEntities.Add(listLink);
            var result = service.RetrieveMultiple(query);
            if (result == null) return false;
            tracer.Trace("System has traced target lists..");
            var lists = new EntityReferenceCollection();
            foreach (var entity in result.Entities)
            {
                // The list id comes back as an aliased value under the "list." prefix set by
                // EntityAlias, so it must be unwrapped and cast to Guid.
                lists.Add(new EntityReference("xf_p_lists", (Guid)entity.GetAttributeValue<AliasedValue>("list.xf_p_listsid").Value));
            }
            if (lists.Count == 0) return false;
            // All collected lists are linked to the copy in a single Associate call over the N:N
            // relationship.
            service.Associate("xf_p_blastpostsent", recordId, new Relationship("xf_p_lists_xf_p_blastpostsent"), lists);
            tracer.Trace("Target lists associated with new campaign record..");
            return true;
        }
        private void MakeItAsABCampaign(Guid recordId, IOrganizationService service, ITracingService tracer)
        {
            // The entity carries only the id and the flag, so the Update leaves every other column
            // of the copy unchanged.
            var blastEntity = new Entity
            {
                Id = recordId,
                LogicalName = "xf_p_blastpostsent"
            };
            tracer.Trace("Marking current campaign as a AB campaign..");
            blastEntity.Attributes[@"cm_b_isabcampaign"] = true;
            service.Update(blastEntity);
        }
    }
}
