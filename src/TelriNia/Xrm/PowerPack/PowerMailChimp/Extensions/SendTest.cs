using System;
using System.Collections.Generic;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using Org.BouncyCastle.Crypto;
using System.Linq;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    /// <summary>
    /// Plugin extension that reports most outcomes to the user as a returned message string rather
    /// than as a failed plugin step.
    /// </summary>
    public class SendTest : POExtension
    {


        /// <summary>
        /// strParams must look like "emails=...|campaignID=...". A missing key, a pair without "=",
        /// or a duplicate key throws, and the outer catch returns that as "Error: ...".
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            //get Tracingservice 
            ITracingService TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            TracingService.Trace("Execution started");

            //Local variables
            dynamic result = null;
            string ErrorMsg = string.Empty;

            //make sure there's some parameters, since we depend on it
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("parameters are not defined");

            try
            {
                //initiate parameters dictionary
                var qsDictionary = strParams.Split('|').Select(t => t.Split('=')).ToDictionary(t => t[0], t => t[1]);

                //Get key variables out of Parameters dictionary
                string emails = qsDictionary["emails"];
                string campaignID = qsDictionary["campaignID"];

                //Make sure user has campaignId as parameter (Send Test requires)
                if (string.IsNullOrWhiteSpace(campaignID))
                {
                    TracingService.Trace("CampaignId parameter not defined");
                    return "CampaignId parameter not defined";
                }

                //Make sure user has entered some email addresses
                if (string.IsNullOrWhiteSpace(emails))
                {
                    TracingService.Trace("No email address parameter entered");
                    return "No email address parameter entered";
                }

                //Generate the MailChimp API KEY (as it's known to CRM server)
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // The API key is derived from the organization's id and name, so every user of the
                // same organization sends the same key.
                string apiKey = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();


                //**************************Retreive Campaign Info************************************
                ICommunicationObject channel = null;
                IPMCService proxy = null;
                try
                {
                    //get proxy reference
                    var cf = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                    TracingService.Trace("getting ref to proxy (OUTBOUND)");
                    proxy = cf.CreateChannel();
                    channel = (ICommunicationObject)proxy;

                    //run request method
                    result = proxy.CheckMailChimpCampaignStatus(campaignID, apiKey);

                    //close proxy channel
                    channel.Close();

                }
                catch (CommunicationException ex)
                {
                    channel?.Abort();
                    // This is thrown inside the outer try, so the outer catch turns it into the
                    // returned text "Error: Communication Exception occurred ...".
                    throw new InvalidPluginExecutionException("Communication Exception occurred while getting a response form proxy", ex);
                }
                catch (TimeoutException ex)
                {
                    channel?.Close();
                    // The outer catch turns this into the returned text "Error: timeout".
                    throw new InvalidPluginExecutionException("timeout", ex);
                }
                catch (Exception ex)
                {
                    //flag the result as failed
                    result = new Models.Result<CampaignStatus> { Success = false };

                    //create sensible message for user
                    string errorMsg = string.Empty;
                    // Any failure whose full text contains "timeout", in any letter case, is
                    // reported only as "timeout". Other failures carry the full exception text,
                    // including the stack trace.
                    if (ex.ToString().ToLower().Contains("timeout"))
                        errorMsg = "timeout";
                    else
                        errorMsg = ex.ToString();

                    //pack the error up in the result message
                    result.Message = "Error Running Send Test Campaign: " + errorMsg;
                    channel?.Close();
                }
                finally
                {
                    // Aborts the channel if client is not closed yet - does nothing otherwise.
                    if (channel != null && channel.State != CommunicationState.Closed)
                        channel.Abort();
                }

                TracingService.Trace("Response returned from service");

                //**************************Send Campaign************************************
                //determine campaign behavior
                if (result != null && result.Success)
                {
                    TracingService.Trace("Checking MC campaign status before sending test");

                    //****Campaign STILL SENDING (say it isn't so)****
                    if (result.Data == CampaignStatus.sending)
                    {
                        result.Success = false;
                        result.Message = "Test not sent - Campaign is still <Sending>";
                    }

                    //****Campaign HAS SENT****
                    else if (result.Data == CampaignStatus.sent)
                    {
                        result.Success = false;
                        result.Message = "Test not sent - Campaign has already been delivered";
                    }

                    //****Campaign is set to be sent AT A LATER TIME****
                    else if (result.Data == CampaignStatus.schedule)
                    {
                        result.Success = false;
                        result.Message = "Test not sent - campaign is <Scheduled> and cannot be Tested";
                    }
                }

                //****DEFAULT CAMPAIGN BEHAVIOR is to CONTINUE WITH SEND TEST****
                if (result.Success)
                {
                    TracingService.Trace("MC campaign retrieved and ready to send");

                    //initialize the list
                    List<string> emailList = new List<string>();

                    //try to split the emails by any of these seperaters: comma | semi-colon
                    var emailArray = emails.Split(new string[] { ",", ";", ", " }, StringSplitOptions.None);

                    //return an error if not even one email found
                    if (emailArray.Length == 0)
                        return "E-mail field is empty";

                    //cool, go one at a time
                    foreach (string email in emailArray)
                    {
                        string trimmedEmail = email.Trim();

                        //understand it's ok if there were extra punctuation/email seperaters
                        if (string.IsNullOrWhiteSpace(trimmedEmail))
                            continue;

                        //only keep valid emails and stop at the first invalid one
                        if (ValidateEmail(trimmedEmail, TracingService))
                            emailList.Add(trimmedEmail);
                        else
                        {
                            // One invalid address refuses the whole test, even if the earlier
                            // addresses were valid.
                            result.Success = false;
                            result.Message = "Test not sent - " + trimmedEmail + " is not a valid email address";
                            break;
                        }
                    }

                    //stop if MC will not accept more than three
                    if (emailList.Count() > 3)
                    {
                        TracingService.Trace("SendTest allows no more than three emails to be sent at a time\nthe rest will be ignored.");
                        result.Success = false;
                        result.Message = "Test not sent - no more than three email addresses can be tested at a time";
                    }

                    //****MAKE SOME FREAKIN CALLS (3 multiple send at once)****
                    if (result.Success)
                    {
                        //*******MAKE API CALL VIA SENDER WCF SERVICE*******
                        TracingService.Trace("Creating Non-Returning WCF proxy call SenderUtility/SendMailChimpTestCampaign");

                        //Initialize a channel for WCF calls
                        ICommunicationObject channel2 = null;
                        IPMCService proxy2 = null;
                        try
                        {
                            //get proxy reference
                            var cf = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                            TracingService.Trace("getting ref to proxy (OUTBOUND)");
                            proxy2 = cf.CreateChannel();
                            channel2 = (ICommunicationObject)proxy2;

                            //run request method
                            result = proxy2.SendMailChimpCampaignTest(campaignID, emailList, apiKey);

                            //close proxy channel
                            channel2.Close();

                        }
                        catch (CommunicationException ex)
                        {
                            channel2?.Abort();
                            // As with the first call, this ends up as a returned "Error: ..."
                            // string rather than a failed plugin step.
                            throw new InvalidPluginExecutionException("Communication Exception occurred while getting a response form proxy", ex);
                        }
                        catch (TimeoutException ex)
                        {
                            channel2?.Close();
                            throw new InvalidPluginExecutionException("timeout", ex);
                        }
                        catch (Exception ex)
                        {
                            //flag the result as failed
                            result.Success = false;

                            //create sensible message for user
                            string errorMsg = string.Empty;
                            if (ex.ToString().ToLower().Contains("timeout"))
                                errorMsg = "timeout";
                            else
                                errorMsg = ex.ToString();

                            //pack the error up in the result message
                            result.Message = "Error Sending Test Campaign: " + errorMsg;
                            channel2?.Close();
                        }
                        finally
                        {
                            // Aborts the channel if client is not closed yet - does nothing otherwise.
                            if (channel2 != null && channel2.State != CommunicationState.Closed)
                                channel2.Abort();
                        }
                        TracingService.Trace("end send test pipeline");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception raised in the body ends here, including the
                // InvalidPluginExecutionException instances created above, so the caller always
                // receives a string.
                return "Error: " + ex.Message;
            }

            // The message shown to the user. It comes from the status check, the validation, the
            // limit check or the send reply, whichever ran last.
            return result.Message;
        }

        /// <summary>
        /// Returns true only when the whole string matches the pattern. Surrounding spaces must
        /// already be trimmed.
        /// </summary>
        private bool ValidateEmail(string email, ITracingService TracingService)
        {
            TracingService.Trace("Validating email address ...");

            //make sure it's a valid email pattern
            string EmailPattern = "\\A(?:^([a-zA-Z0-9_+\\-]+(\\.[a-zA-Z0-9_+\\-]+)*@[a-zA-Z0-9_+\\-]+(\\.[a-zA-Z0-9_+\\-]+)*(\\.[a-zA-Z]{2,4}))$)\\z";
            // A new Regex is built on every call, once for each address checked.
            System.Text.RegularExpressions.Regex myRegex = new System.Text.RegularExpressions.Regex(EmailPattern);
            var result = myRegex.IsMatch(email);

            //trace yes/no
            if (!result)
            {
                TracingService.Trace(email + " is not an email address ...");
            }

            return result;
        }
    }
}
