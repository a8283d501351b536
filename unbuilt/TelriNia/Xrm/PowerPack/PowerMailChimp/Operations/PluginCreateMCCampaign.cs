/*
 * Turns an update of a g.mc_campaigns record into a create or update call on a campaign service,
 * and writes the results back onto the update's target. Execute checks the message, entity and
 * pre-image, then passes the target and pre-image to CreateUpdateCampigInMC. That method reads
 * each field from the target, falling back to the pre-image through GetValue. It fetches recipient
 * lists with GetRecipientListFromCampaignList, calls the WCF proxy, and copies the returned ids
 * and content into the target. Any failure is reported through the returned Result, which Execute
 * stores in g.mc_errormessage on the same target.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Org.BouncyCastle.Crypto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using MailChimpAPIV3 = TelriNia.Xrm.PowerPack.MailChimpAPIV3;
using Models = TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using Proxy = TelriNia.Xrm.PowerPack.PowerMailChimp.Services;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Operations
{
    public class PluginCreateMCCampaign : IPlugin
    {
        #region IPlugin Members

        public void Execute(IServiceProvider serviceProvider)
       
        { 
            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Obtain the tracing service from the service provider.
            ITracingService tracer = (ITracingService)
                serviceProvider.GetService(typeof(ITracingService));

            // Obtain the Organization Service factory service from the service provider
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            // Use the factory to generate the Organization Service.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // Sets the protocol for the whole AppDomain, so later outgoing HTTPS calls in this
            // process also use TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Check if the  update message  is for mail chimp      
            Entity entity = null;

            // A target that is missing or is not an Entity (for example an EntityReference) ends
            // the plugin with only a trace.
            if (!(context.InputParameters.Contains(g.target) && context.InputParameters[g.target] is Entity))
            {
                tracer.Trace(g.m63, new Object[] { });
                return;
            }

            entity = (Entity)context.InputParameters[g.target];

            // The comparison is case-insensitive only on the record side, because the logical name
            // is lowered and g.mc_campaigns is used as it stands.
            if (entity == null || entity.LogicalName.ToLower() != g.mc_campaigns)
            {
                tracer.Trace(g.m64, new Object[] { });
                return;
            }


            Entity preEntity = null;

            // A pre-image named g.preEntity is required, because GetValue reads every field the
            // update did not carry from it.
            if (context.MessageName.ToLower() != g.m16 || !context.PreEntityImages.Contains(g.preEntity))
            {
                tracer.Trace(g.m68, new Object[] { });
                return;
            }

            tracer.Trace(g.m83, new Object[] { });
            preEntity = context.PreEntityImages[g.preEntity];

            try
            {
                // An update whose target already carries any of these five fields is skipped, and
                // they are the fields this plugin itself writes. When the plugin's own results
                // come back in a later update, it therefore does not call the service again.
                if(entity.Contains(g.mc_campaignid) || entity.Contains(g.mc_webid) || entity.Contains(g.mc_archiveurl) || entity.Contains(g.mc_errormessage) || entity.Contains(g.mc_errormessagefield))
                    return;

                string apiKey = CommonMethods.GetApiKey(serviceProvider);
                
                //Get the organization and the role id
                OrgToken org = new OrgToken(context.OrganizationId, context.OrganizationName);
                // This token is passed unchanged to both WCF calls as their last argument.
                string orgRoleId = org.ToTokenString();

                tracer.Trace(g.o1060, new Object[] { });
                //call method which will create/update compaign in Mail chimp
                Models.Result<string> output = CreateUpdateCampigInMC(entity, preEntity, tracer, service, context.UserId, orgRoleId);

                // Results are written into the Target input parameter object itself, so a failure
                // message or an empty string replaces any earlier value of g.mc_errormessage.
                if (!output.Success)
                {
                    entity[g.mc_errormessage] = output.Message;
                }
                else
                {
                    tracer.Trace(g.o1061 + output.Message, new Object[] { });
                    entity[g.mc_errormessage] = string.Empty;
                }

                tracer.Trace(g.m72, new Object[] { });

            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown, so the update goes on and the formatted error is
                // kept on the record instead.
                string error = string.Format(g.m4, CommonMethods.GetExceptionMessage(ex));
                tracer.Trace(error, new Object[] { });
                entity[g.mc_errormessage] = error;
            }

        }

        #endregion IPlugin Members

        #region Common methods

        //Method which creates/updates campaign in Mail Chimp
        private Models.Result<string> CreateUpdateCampigInMC(Entity targetEntity, Entity preEntity, ITracingService tracingService, IOrganizationService crmService, Guid user, string orgRoleId)
        {
            //Mail Chimp API objetcs
            Models.Result<string> output = new Models.Result<string>() { Success = false };
            // Settings, Recipients and Tracking are created before any field is read, so later
            // assignments never meet a null sub-object.
            MailChimpAPIV3.Campaigns.Campaign campaign = new MailChimpAPIV3.Campaigns.Campaign();
            campaign.Settings = new MailChimpAPIV3.Campaigns.CampaignSettings();
            campaign.Recipients = new MailChimpAPIV3.Campaigns.Recipients();
            campaign.Tracking = new MailChimpAPIV3.Campaigns.Tracking();
            MailChimpAPIV3.Campaigns.CampaignContent campaignContent = new MailChimpAPIV3.Campaigns.CampaignContent();
            campaign.Type = MailChimpAPIV3.Campaigns.CampaignType.regular.ToString();

            // This is read only from the target, not the pre-image, so when the update leaves it
            // out the value is Guid.Empty. The recipient lookup then returns success with no
            // lists.
            Guid campaignId = targetEntity.GetAttributeValue<Guid>(g.campaignid);
            // An empty value here leads to CreateCampaign further down, and any other value leads
            // to UpdateCampaign with this id.
            string mc_campaignid = GetValue<string>(targetEntity, preEntity, g.mc_campaignid);

            tracingService.Trace(g.m39, new Object[] { });
            string entityValue = string.Empty;
            //Subject
            entityValue = GetValue<string>(targetEntity, preEntity, g.subject);
            campaign.Settings.Subject = string.IsNullOrWhiteSpace(entityValue) ? string.Empty : entityValue;
            //Title
            entityValue = GetValue<string>(targetEntity, preEntity, g.mc_title);
            campaign.Settings.Title = string.IsNullOrWhiteSpace(entityValue) ? string.Empty : entityValue;
            //FromName
            entityValue = GetValue<string>(targetEntity, preEntity, g.mc_fromname);
            campaign.Settings.FromName = string.IsNullOrWhiteSpace(entityValue) ? string.Empty : entityValue;
            //ReplyTo
            entityValue = GetValue<string>(targetEntity, preEntity, g.mc_replyto);
            campaign.Settings.ReplyTo = string.IsNullOrWhiteSpace(entityValue) ? string.Empty : entityValue;
            //To Name
            campaign.Settings.ToName = g.mc_to_merge_field;
            //Inline CSS
            campaign.Settings.InlineCSS = true;
            //AutoTweet
            bool? entityValueBool = GetValue<bool?>(targetEntity, preEntity, g.mc_autotweet);
            // A missing or null bool? becomes null when boxed, and Convert.ToBoolean(null) gives
            // false, so unset flags are sent as false.
            campaign.Settings.AutoTweet = Convert.ToBoolean(entityValueBool);
            //Authenticate
            entityValueBool = GetValue<bool?>(targetEntity, preEntity, g.mc_authenticate);
            campaign.Settings.Authenticate = Convert.ToBoolean(entityValueBool);
            //FB Comments
            entityValueBool = GetValue<bool?>(targetEntity, preEntity, g.mc_fbcomments);
            campaign.Settings.FBComments = Convert.ToBoolean(entityValueBool);
            //Auto FB Post
            entityValue = GetValue<string>(targetEntity, preEntity, g.mc_autofbpost);

            if (!string.IsNullOrWhiteSpace(entityValue))
            {
                campaign.Settings.AutoFBPost = new List<string>();
                // Several separators can stand side by side and RemoveEmptyEntries drops the gaps,
                // so "a; b\r\nc" gives the three entries a, b and c.
                foreach (string fbString in entityValue.Split(new string[] { ";", "\n", "\r", " ", "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    campaign.Settings.AutoFBPost.Add(fbString);
                }
            }
            
            //Recipient -List
            tracingService.Trace(g.o6, new Object[] { });
            string listName = string.Empty;
            //get the mail chimp list based on the campaign list
            Models.Result<List<string> > recipientIds = GetRecipientListFromCampaignList(campaignId, out listName, crmService);

            // listName is the value from the first returned row, while recipientIds.Data holds the
            // g.listid of every accepted row.
            if (recipientIds == null || !recipientIds.Success)
            {
                tracingService.Trace(g.m48, new Object[] { });
                output.Message = recipientIds.Message;
                return output;
            }

            campaign.Recipients.ListId = listName;
            List<string> recipentLists = recipientIds.Data;
            tracingService.Trace(g.m29, new Object[] { });
            //Mail chimp Template
            int mc_templateID = GetValue<int>(targetEntity, preEntity, g.mc_templateId);

            if(mc_templateID != 0)
            {
                campaignContent.Template = new MailChimpAPIV3.Campaigns.CampaignTemplate();
                campaignContent.Template.TemplateId = mc_templateID;
                //set Content Clear flag to true
                targetEntity[g.mc_contentClearflag] = true;
            }

            //HTML
            entityValue = GetValue<string>(targetEntity, preEntity, g.mc_html);
            campaignContent.HTML = string.IsNullOrWhiteSpace(entityValue) ? string.Empty : entityValue;

            //Plain Text
            entityValue = GetValue<string>(targetEntity, preEntity, g.mc_plaintext);
            // Only the plain text is passed through GetText, so tags are replaced there. The HTML
            // above is sent as it is.
            campaignContent.PlainText = string.IsNullOrWhiteSpace(entityValue) ? string.Empty : GetText(entityValue);

            tracingService.Trace(g.m34, new Object[] { });
            //Track Opens
            entityValueBool = GetValue<bool?>(targetEntity, preEntity, g.mc_trackopens);
            campaign.Tracking.Opens = Convert.ToBoolean(entityValueBool);
            //Track HTML Clicks
            entityValueBool = GetValue<bool?>(targetEntity, preEntity, g.mc_trackhtml_clicks);
            campaign.Tracking.HTMLClicks = Convert.ToBoolean(entityValueBool);
            //Track Text Clicks
            entityValueBool = GetValue<bool?>(targetEntity, preEntity, g.mc_tracktextclicks);
            campaign.Tracking.TextClicks = Convert.ToBoolean(entityValueBool);
            //Track EComm360
            entityValueBool = GetValue<bool?>(targetEntity, preEntity, g.mc_trackthirdparty_ecomm);
            campaign.Tracking.EComm360 = Convert.ToBoolean(entityValueBool);
            
            //Track GA
            if (GetValue<bool>(targetEntity, preEntity, g.mc_tracking_google_analytics))
            {
                entityValue = GetValue<string>(targetEntity, preEntity, g.mc_google_analytics);

                if (string.IsNullOrWhiteSpace(entityValue))
                {
                    entityValue = campaign.Settings.Subject + DateTime.Now.ToString();
                    if (entityValue.Length > 49)
                        entityValue = entityValue.Substring(0, 49);
                }
                campaign.Tracking.GoogleAnalytics = entityValue;
            }

            tracingService.Trace(g.o12, new Object[] { });
            // Each log flag defaults to false when neither the target nor the pre-image holds it,
            // and all eight are passed to the service in this order.
            bool isCreateCampaignLog = GetValue<bool>(targetEntity, preEntity, g.mc_createcampaignlog);
            bool isCreateCampaignLogDetail = GetValue<bool>(targetEntity, preEntity, g.mc_createcampaignlogdetail);
            bool isCreateEmailClickLog = GetValue<bool>(targetEntity, preEntity, g.mc_createemailclicklog);
            bool isCreateEmailOpenLog = GetValue<bool>(targetEntity, preEntity, g.mc_createemailopenlog);
            bool isCreateQueueLog = GetValue<bool>(targetEntity, preEntity, g.mc_createqueuelog);
            bool isCreateUnsubscribeLog = GetValue<bool>(targetEntity, preEntity, g.mc_createunsubscribelog);
            bool isCreateWhiteMailingLog = GetValue<bool>(targetEntity, preEntity, g.mc_createwaitemaillog);
            bool isCreateActivity = GetValue<bool>(targetEntity, preEntity, g.mc_createactivity);

            tracingService.Trace(g.m50, new Object[] { });
            Models.Result<MailChimpAPIV3.Campaigns.CampaignContent> output1 = null;
            //Get the proxy
            using (ChannelFactory<Proxy.IPMCService> channelFactory = CommonMethods.GetWcfProxy(CommonMethods.GetMCHostFromOrg(crmService)))
            {
                Proxy.IPMCService pmcService = null;
                try
                {
                    // pmcService stays null if CreateChannel throws, so the finally block only
                    // closes a channel that was actually created.
                    pmcService = channelFactory.CreateChannel();
                    if (string.IsNullOrWhiteSpace(mc_campaignid))
                    { 
                        string campaignid = string.Empty;
                        //call WCF Campaign Create method
                        tracingService.Trace(g.m36, new Object[] { });
                        output1 = pmcService.CreateCampaign(campaignId, isCreateCampaignLog, isCreateCampaignLogDetail, isCreateEmailClickLog, isCreateEmailOpenLog
                                                                    , isCreateQueueLog, isCreateUnsubscribeLog, isCreateWhiteMailingLog, isCreateActivity
                                                                    , campaign, recipentLists, campaignContent, campaignid, orgRoleId);
                    }
                    else
                    {
                        tracingService.Trace(g.o13, new Object[] { });
                        campaign.CampaignId = mc_campaignid;
                        //call WCF Campaign Update method
                        output1 = pmcService.UpdateCampaign(campaignId, isCreateCampaignLog, isCreateCampaignLogDetail, isCreateEmailClickLog, isCreateEmailOpenLog
                                                                    , isCreateQueueLog, isCreateUnsubscribeLog, isCreateWhiteMailingLog, isCreateActivity
                                                                    , campaign, recipentLists, campaignContent, orgRoleId);
                    }
                }
                catch (Exception ex)
                {
                    output.Success = false;
                    string exception = string.Empty;
                    // An error whose text contains "missing endpoint" is replaced by the fixed
                    // message g.o15. Any other error keeps its full ToString text, stack trace
                    // included.
                    if (ex.ToString().ToLower().Contains("missing endpoint"))
                        exception = g.o15;
                    else
                        exception = ex.ToString();
                    output.Message = g.m62 + exception;
                }
                finally
                {
                    if (pmcService != null)
                        ((ICommunicationObject)pmcService).Close();
                }
            }

            // output1 stays null when the call threw, and the message set in the catch block is
            // then returned with Success false.
            if (output1 != null)
            {
                if (output1.Success)
                {
                    tracingService.Trace(g.m13, new Object[] { });
                    targetEntity[g.mc_campaignid] = output1.Data.CampaignId;//store campaign id
                    if (!string.IsNullOrWhiteSpace(output1.Data.PlainText))
                    {
                        string plainText = output1.Data.PlainText;
                        // Text of 4000 characters or more is cut to 3996 characters plus " ...",
                        // giving exactly 4000. For example, 5000 characters become 3996 + 4 =
                        // 4000, and exactly 4000 characters are also cut.
                        if (plainText.Length >= 4000)
                            targetEntity[g.mc_plaintext] = plainText.Substring(0, 3996) + " ...";
                        else
                            targetEntity[g.mc_plaintext] = plainText;
                    }
                    if (!string.IsNullOrWhiteSpace(output1.Data.HTML))
                    {
                        targetEntity[g.mc_html] = output1.Data.HTML;
                    }

                    // The value is stored as a decimal, 3m, so it matches a decimal attribute
                    // type.
                    targetEntity[g.mc_mc_synctomailchimp] = 3m;

                    output.Success = true;
                    output.Message = output1.Message;
                }
                else
                {
                    output.Success = false;
                    output.Message = output1.Message;
                }
            }
            else
            {
                output.Success = false;
            }

            return output;
        }

        //GetRecipientListFromCampaignList
        private Models.Result<List<string>> GetRecipientListFromCampaignList(Guid campaignId, out string mc_listid, IOrganizationService crmService)
        {
            mc_listid = string.Empty;
            // Success begins true, so an empty campaignId skips the query and returns success with
            // no lists and an empty mc_listid.
            Models.Result<List<string>> output = new Models.Result<List<string>> { Success = true, Data = new List<string>() };

            if (campaignId != Guid.Empty)
            {
                QueryExpression query = new QueryExpression(g.list);
                // The query links g.list rows to g.new_campaignlist rows on g.new_listId and keeps
                // only the rows whose link row has the given g.campaignid.
                query.ColumnSet = new ColumnSet(g.listid, g.new_listId, g.new_id2);

                LinkEntity campAct = new LinkEntity();
                campAct.LinkFromEntityName = g.list;
                campAct.LinkFromAttributeName = g.new_listId;
                campAct.LinkToEntityName = g.new_campaignlist;
                campAct.LinkToAttributeName = g.new_listId;
                ConditionExpression condition = new ConditionExpression();
                condition.Operator = ConditionOperator.Equal;
                condition.AttributeName = g.campaignid;
                condition.Values.Add(campaignId);
                campAct.LinkCriteria.AddCondition(condition);
                query.LinkEntities.Add(campAct);

                EntityCollection lists = crmService.RetrieveMultiple(query);

                if (lists != null)
                {
                    if (lists.Entities.Count > 0)
                    {
                        // Only the first row supplies the out list id, so when there are several
                        // rows the others add only to Data.
                        Entity campList = lists.Entities[0];

                        if (campList.Contains(g.new_id2))
                        {
                            if (campList.Attributes[g.new_id2] != null)
                            {
                                mc_listid = campList.Attributes[g.new_id2].ToString();
                            }

                        }


                        // The first row without g.new_id2 marks the result as failed and stops the
                        // loop. Rows read before it stay in Data.
                        foreach (Entity campaignList in lists.Entities)
                        
                        {
                            if (!campaignList.Contains(g.new_id2))
                            {
                                output.Success = false;
                                output.Message = g.m77 + campaignList.Attributes[g.listid].ToString() + g.m0;
                                break;
                            }

                            if (campaignList.Contains(g.listid))
                            {
                                output.Data.Add(campaignList.Attributes[g.listid].ToString());
                            }
                        }
                    }
                }

                // An empty list id overrides any earlier message with g.m78, including the one set
                // inside the loop when the first row lacked g.new_id2.
                if (string.IsNullOrWhiteSpace(mc_listid))
                {
                    output.Success = false;
                    output.Message = g.m78;
                }

            }

            return output;
        }

        //GetValue
        private T GetValue<T>(Entity targetEntity, Entity preEntity, string attribute)
        {
            // A target that contains the attribute wins even when its value is null, so a field
            // cleared in this update gives default(T) and not the pre-image value.
            // GetAttributeValue also gives default(T) for an attribute that neither record holds.
            if (targetEntity.Contains(attribute))
                return (T)targetEntity.GetAttributeValue<T>(attribute);
            else
                return (T)preEntity.GetAttributeValue<T>(attribute);
        }

        /// <summary>
        /// Each tag, meaning text from "&lt;" to the nearest "&gt;" across line breaks, is replaced
        /// by g.comma, and then every g.m1 is removed. For example, "&lt;p&gt;Hi&lt;/p&gt;" becomes
        /// g.comma + "Hi" + g.comma before that removal.
        /// </summary>
        private string GetText(string HTMLText) {
            string newline = @"<(.|\n)*?>";
            string regeX = @"<(.|\n)*?>";
            return System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(HTMLText, newline, g.comma), regeX, g.comma).Replace(g.m1, "");
        }
        
        #endregion Common methods
    }
}
