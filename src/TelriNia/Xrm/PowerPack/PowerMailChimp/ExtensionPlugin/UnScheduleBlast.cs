/*
 * Unschedules a Mailchimp campaign and resets the matching sent-campaign record in Dynamics.
 * Execute parses the pipe-separated parameters and reads the API key from new_configurationsetting
 * rows. It then checks the campaign's status through the Mailchimp client and unschedules it and
 * updates the record only if it is scheduled. Results and most errors come back as plain message
 * strings for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.PowerMailChimp;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    public class UnScheduleBlast : Common.POExtension
    {
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService orgService)
        {
            if (string.IsNullOrWhiteSpace(strParams))
                throw new Common.POExtensionException("The input parameters must not be null or empty.");
            //Dictionary for any input all parameters should be passed via dictionary at indexes in below format.
            //Index 0 : MailChimpCampaignID
            var inputParamsDic = strParams.Split('|').Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
            string endpoint = Constants.ApiEndpoint;
            var mailchimpCampaignId = inputParamsDic["MailChimpCampaignID"];
            // The GUID is parsed before the blank campaign-ID check, so a non-GUID SentcampaignID
            // throws even when the campaign ID is also blank.
            Guid sentCampaignId = new Guid(inputParamsDic["SentcampaignID"]);
            if (string.IsNullOrWhiteSpace(mailchimpCampaignId))
               return "Please provide campaignID";

            try
            {
            string apiKey = ReadApikeyFromSettings(orgService);

            TelriNia.PowerMailChimp.PowerMailChimp powerMailChimp = new TelriNia.PowerMailChimp.PowerMailChimp(apiKey, endpoint);
            if ( IsCampaignSchedule(mailchimpCampaignId, powerMailChimp))
            {
                return UnscheduleCampaignInMailChimp(mailchimpCampaignId, sentCampaignId, powerMailChimp, orgService);
            }
            return "Campaign is not scheduled";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
           
        }
        /// <summary>
        /// Reads every new_configurationsetting row with no filter and compares names
        /// case-insensitively. A "mailchimp api key" row returns its value at once. Otherwise the
        /// value of the last "mailchimp settings configuration" row seen is used, and having no
        /// such row, or no rows at all, throws.
        /// </summary>
        private string ReadApikeyFromSettings( IOrganizationService  orgService)
        {
            QueryExpression  query=new QueryExpression ();
            query.EntityName="new_configurationsetting";
            query.ColumnSet.AddColumns(new string[]{"new_name","new_value"});
            EntityCollection ec = orgService.RetrieveMultiple(query);

            if (ec != null && !ec.Entities.Count.Equals(0))
            {
                string settingsValue = string.Empty;

                foreach (Entity entity in ec.Entities)
                {
                    if (entity.GetAttributeValue<String>("new_name").ToLower() == "mailchimp api key")
                        return entity.GetAttributeValue<String>("new_value");
                    if (entity.GetAttributeValue<String>("new_name").ToLower() == "mailchimp settings configuration")
                        settingsValue = entity.GetAttributeValue<String>("new_value");
                   
                }
                if (string.IsNullOrWhiteSpace(settingsValue))
                    throw new Exception("Please configure MailChimp Settings in Dynamics");
                // If only the settings-configuration row exists, its value is the API key.
                return settingsValue;
            }
            throw new Exception("Please configure MailChimp Settings in Dynamics");
        }
        /// <summary>
        /// Only the first entry of Data is checked. A null result or an empty list counts as not
        /// scheduled, so Execute then reports "Campaign is not scheduled".
        /// </summary>
        private bool IsCampaignSchedule(string mailchimpCampaignId,TelriNia.PowerMailChimp.PowerMailChimp powerMailChimp)
        {
            var campaigns=powerMailChimp.Campaigns(mailchimpCampaignId);
            if (campaigns != null && campaigns.Data != null && campaigns.Data.Count > 0)
                return campaigns.Data[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Schedule;
            return false;
        }
        /// <summary>
        /// The Dynamics record changes only after Mailchimp reports success, so a failed unschedule
        /// leaves the record as it was. In the returned text, a non-blank API message takes
        /// precedence over the fixed wording.
        /// </summary>
        private string UnscheduleCampaignInMailChimp(string mailchimpCampaignId, Guid sentCampaignId, TelriNia.PowerMailChimp.PowerMailChimp powerMailChimp, IOrganizationService orgService)
        {
                CampaignResult actionResult = powerMailChimp.CampaignUnSchedule(mailchimpCampaignId);
                if (actionResult.Success)
                    UpdateSentCampaign(sentCampaignId,orgService);
              
                //The entitiy requested to display the result in the UI
                return actionResult.Success ? (!string.IsNullOrWhiteSpace(actionResult.Message) ? actionResult.Message : "Campaign Un Scheduled Successfully.") : !string.IsNullOrWhiteSpace(actionResult.Message) ? actionResult.Message : "Error ocurred Campaign is not Un Scheduled";
            
        }
        /// <summary>
        /// Sends a partial update with only these four columns, so other fields keep their values.
        /// If the update throws, Execute returns its message even though Mailchimp has already
        /// unscheduled the campaign.
        /// </summary>
        private void UpdateSentCampaign (Guid sentCampaignId,IOrganizationService orgService)
        {
            Entity entity = new Entity("new_powermailchimpsentcampaign");
            entity.Id = sentCampaignId;
                entity.Attributes["new_issenttomethod"] = false;
                entity.Attributes["new_sent"] = false;
                entity.Attributes["new_scheduleddate"] = null;
                entity.Attributes["new_schedulestatus"] = "";
                orgService.Update(entity);
        }
    }
}
