/*
 * Reports the state of a MailChimp campaign for a PowerAction and marks the matching CRM blast
 * record as sent once the campaign has gone out. Execute parses the pipe-delimited parameter
 * string and fetches an API key through GetApiKey. It passes the key, campaign id and blast id to
 * UpdateBlastCampaignStatus, which asks MailChimp for the campaign and calls UpdateBlast only for
 * a sent campaign. Each outcome, including most errors, comes back as a plain message string.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.PowerMailChimp;
    using TelriNia.Xrm.Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class BlastStatus : POExtension
    {
        /// <summary>
        /// Executes your code via the plugin instance's Execute<> method.
        /// You may need to pass parameters in for use in your function. PowerActions allow you to do that using a string.
        /// strParams does that.
        /// </summary>
        /// <param name="strParams"></param>
        /// <param name="ServiceProvider"></param>
        /// <param name="OrganizationService"></param>
        public override string Execute(string strParams, IServiceProvider ServiceProvider, IOrganizationService OrganizationService)
        {
            // Null, empty or whitespace input throws here, before any parsing.
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("One or more parameters were not provided");

            // The input takes the form "campaign_id=abc|blast_id=<guid>". Each pair splits on '='
            // into key and value, so a repeated key makes ToDictionary throw.
            Dictionary<string, string> dictionary = strParams.Split('|').Select(s => s.Split('=')).ToDictionary(s => s[0], s => s[1]);

            string campaign_id = dictionary["campaign_id"];
            // The blast_id value must be in a Guid format or the constructor throws, and this
            // happens before the try block below.
            Guid blastid = new Guid(dictionary["blast_id"]);

            // A present but blank campaign_id yields a message instead of an exception.
            if (string.IsNullOrWhiteSpace(campaign_id))
                return "CampaignID parameter not provided by powerAction'";

            // From here on, any exception from the key lookup, the MailChimp call or the CRM
            // update is returned as its message text.
            try
            {
                string apikey = GetApiKey(OrganizationService);

                return UpdateBlastCampaignStatus(apikey, campaign_id, blastid, OrganizationService);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

                
        /// <summary>
        /// Reads every mailchimp_smtpconfiguration record. A record named "default"
        /// (case-insensitive) returns its key at once. Otherwise the last record named "settings"
        /// supplies it, so with "settings" and then "Default", the "Default" key wins.
        /// </summary>
        private string GetApiKey(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression();
            query.EntityName = "mailchimp_smtpconfiguration";
            query.ColumnSet.AddColumns("mailchimp_name", "mailchimp_apikey");
            EntityCollection rtn = service.RetrieveMultiple(query);

            if (rtn == null || rtn.Entities.Count.Equals(0))
                throw new Exception("You are missing your SMTP configuration records. Are they active? Please check your CRM and update it with your PowerMailChimp SMTP API KEY records.");

            string apikey = string.Empty;

            foreach (Entity smtp in rtn.Entities)
            {
                //if a SMTP configuration is found then we use that API KEY
                if (smtp.GetAttributeValue<string>("mailchimp_name").ToLower().Equals("default"))
                    return smtp.GetAttributeValue<string>("mailchimp_apikey");
                if (smtp.GetAttributeValue<string>("mailchimp_name").ToLower().Equals("settings"))
                    apikey = smtp.GetAttributeValue<string>("mailchimp_apikey");
            }

            
            // Reached only when no "default" record exists. A missing "settings" record or a blank
            // key both end here.
            if ( string.IsNullOrWhiteSpace(apikey))
                throw new Exception("PowerMailChimp is not setup properly. Please visit PowerMailChimp Settings config. Settings config record either wasnt found or has an empty value in the API Key");

            return apikey;
        }

        /// <summary>
        /// Only the first campaign returned is checked. Sent updates the blast, Paused returns a
        /// notice, and any other status returns "Otherwise". No data returns an empty string.
        /// </summary>
        private string UpdateBlastCampaignStatus(string apikey, string campaign_Id, Guid blastid, IOrganizationService service)
        {
            PowerMailChimp mailchimp = new PowerMailChimp(apikey, "en-us");
            TelriNia.PowerMailChimp.Types.Campaign.Campaigns campaigns = mailchimp.Campaigns(campaign_Id);

            if (campaigns != null && campaigns.Data != null && campaigns.Data.Count > 0)
            {

                if (campaigns.Data[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Sent)
                {
                    UpdateBlast(blastid, service);
                    return "You are receiving this because sent completely";
                }

                if (campaigns.Data[0].Status == TelriNia.PowerMailChimp.Types.Campaign.Status.Paused)
                    return "your campaign is paused";

                return "Otherwise";

            }

            return string.Empty;
        }

        /// <summary>
        /// The entity carries only these attributes, so the update writes just these columns on the
        /// existing blast. It marks the blast sent and clears its bounce-report checking state.
        /// </summary>
        private void UpdateBlast(Guid blast_id, IOrganizationService service)
        {
            Entity record = new Entity("mailchimp_blast");
            record.Id = blast_id;
            record.Attributes["mailchimp_sent"] = true;
            record.Attributes["mailchimp_isnotsent"] = false;
            record.Attributes["mailchimp_ischeckingbouncereport"] = false;
            record.Attributes["mailchimp_timecheckingbouncereport"] = null;
            record.Attributes["mailchimp_checkingbouncereportinstanceid"] = "";

            service.Update(record);
        }
    }
}
