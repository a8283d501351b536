/*
 * Checks the state of one MailChimp campaign and moves a scheduled campaign back to unscheduled.
 * Execute parses the parameter string, reads the API key and environment from po_configuration
 * records through GetConfigDetail, builds a PowerMailChimp client, and fetches campaign data
 * through getMailChimpCampaigns before judging the first item's status. Empty params raise
 * POExtensionException. Config failures, a campaign that cannot be found and the status outcomes
 * come back as message strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using TelriNia.Xrm.Common;

using TelriNia.PowerMailChimp;
using TelriNia.PowerMailChimp.Types.Campaign;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.SendBlast
{
    public class CheckBlast : POExtension
    {
        public override String Execute(String strParams, IServiceProvider pvdr, IOrganizationService orgService)
        {
            // Sample params string: campaignId=<id>

            #region validate params

            if (String.IsNullOrWhiteSpace(strParams)) throw new POExtensionException("Input params for CheckBlast are null or empty!");
            // Pairs are separated by '|' and split on '=', so "campaignId=abc|x=1" yields
            // ["campaignId","abc"] and ["x","1"].
            IEnumerable<String[]> kvps = strParams.Split('|').Select<String, String[]>(x => x.Split('='));

            // The key is the text before the first '=' and the value the text after it up to any
            // second '='. A repeated key makes ToDictionary throw.
            Dictionary<String, String> args = kvps.ToDictionary<String[], String, String>(k => k[0], v => v[1]);

            #endregion

            // The indexer throws KeyNotFoundException when no campaignId pair was given.
            String campaignId = args["campaignId"];

            if(String.IsNullOrWhiteSpace(campaignId))
                return "CheckBlast: campaignId was null or empty! Could not query MailChimp with empty campaignId.";

            #region Get MailChimp API Key, List and Env from config

            String mailChimpApiKey = String.Empty;
            String mailChimpVersion = String.Empty;
            int timespan = 0;

            // Get MailChimpAPIKey & Environment from PO Config
            String config = GetConfigDetail(ref mailChimpApiKey, ref timespan, ref mailChimpVersion, orgService);

            if (!String.IsNullOrWhiteSpace(config))
                return config;

            #endregion


            // The environment read from config is passed on.
            TelriNia.PowerMailChimp.PowerMailChimp mailChimp = new TelriNia.PowerMailChimp.PowerMailChimp(mailChimpApiKey, mailChimpVersion);

            // Query MailChimp for status of the campaign
            List<CampaignsDataItem> processedMailChimpCampaignsList = getMailChimpCampaigns(mailChimpApiKey, mailChimpVersion, campaignId, mailChimp);

            // An empty list means Campaigns returned null or had no Data.
            if (processedMailChimpCampaignsList.Count == 0)
                return String.Format("Could not query campaign with unique id ({0})", campaignId);

            // Campaign status has changed to Sent OR Sending
            if (processedMailChimpCampaignsList[0].Status == Status.Sending || processedMailChimpCampaignsList[0].Status == Status.Sent)
            {
                return "Campaign status has changed to Sent OR Sending. This usually indicates an external action - most likely a user accessing MailChimp and sending the campaign or an error in the MailChimp send process.";
            }
            // Campaign status has changed to Schedule
            else if (processedMailChimpCampaignsList[0].Status == Status.Schedule)
            {
                // Any status other than Sending, Sent or Schedule skips both branches and reaches
                // the "good" message unchanged.
                CampaignResult cr = mailChimp.CampaignUnSchedule(campaignId);

                // On a failed unschedule, the client's message is returned in place of the success
                // text.
                if (!cr.Success)
                {
                    return cr.Message;
                }
            }

            return "Campaign status is good.";
        }

        /// <summary>
        /// Fills the ref values from config rows and returns an empty string on success. Names that
        /// never appear leave the caller's defaults in place, which are an empty string and 0.
        /// </summary>
        private String GetConfigDetail(ref String mailChimpApiKey, ref int timespan, ref String mailChimpVersion, IOrganizationService orgService)
        {

            // Get MailChimpAPIKey from PO Config
            QueryExpression qbCfgMcApiKey = new QueryExpression();
            qbCfgMcApiKey.EntityName = "po_configuration";
            qbCfgMcApiKey.ColumnSet.AddColumns(new string[] { "po_name", "po_config" });

            // All po_configuration rows are fetched unfiltered, and the loop below picks the ones
            // it knows by name.
            EntityCollection ecConfig = orgService.RetrieveMultiple(qbCfgMcApiKey);

            if (ecConfig == null || ecConfig.Entities.Count.Equals(0))
                return "Failed to retrieve Config data, check that you have the correct Mailchimp configuration set on your CRM";

            foreach (Entity configEntity in ecConfig.Entities)
            {
                // Names are matched case-insensitively through ToLower. If a name appears twice,
                // the later record overwrites the earlier value.
                switch (configEntity.GetAttributeValue<string>("po_name").ToLower())
                {
                    case "mailchimpapikey":
                        {
                            mailChimpApiKey = configEntity.GetAttributeValue<String>("po_config");
                            break;
                        }
                    case "mailchimpenvironment":
                        {
                            mailChimpVersion = configEntity.GetAttributeValue<String>("po_config");
                            break;
                        }
                    case "duringtimespan":
                        {
                            String strTimespan = configEntity.GetAttributeValue<String>("po_config");
                            // A missing or non-numeric value leaves timespan at 0.
                            if (!int.TryParse(strTimespan, out timespan))
                                timespan = 0;
                            break;
                        }
                    default: break;
                }
            }
            return String.Empty;
        }

        private List<CampaignsDataItem> getMailChimpCampaigns(String mailChimpApiKey, String mailChimpVersion, String campaignId, TelriNia.PowerMailChimp.PowerMailChimp mailChimp)
        {
            List<CampaignsDataItem> mcList = new List<CampaignsDataItem>();

            Campaigns campaigns = mailChimp.Campaigns(campaignId);

            // Campaign could not be found, return the empty list
            if (campaigns == null || campaigns.Data == null)
                return mcList;


            // Every item in Data is copied in order, so index 0 matches the first item MailChimp
            // returned.
            foreach (CampaignsDataItem listItem in campaigns.Data)
            {
                mcList.Add(listItem);
            }

            return mcList;
        }
    }
}
