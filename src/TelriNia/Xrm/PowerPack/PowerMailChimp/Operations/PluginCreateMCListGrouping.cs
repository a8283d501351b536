/*
 * Sends a pmc_interestcategory record's create or update to the external PMC service as a
 * MailChimp interest category, and writes the outcome back onto the plug-in Target. Execute checks
 * the Target first. GetAttributeValue then reads the parent list id and name from the Target,
 * falling back to the pre-image, and any existing MailChimp category id comes from the pre-image.
 * CreateMailChimpInterest is called over a WCF channel whose endpoint comes from the configuration
 * record. Success stores the returned id; any failure, including unexpected exceptions summarised
 * by GetErrorDetail, goes into pmc_exceptionoccured instead of being thrown.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.ServiceModel;

using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using System.ServiceModel.Description;
using System.Net;


namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Operations
{
    public class PluginCreateMCListGrouping : IPlugin
    {
        /// <summary>
        /// Only Create and Update messages reach the service call; a missing or non-entity Target,
        /// a Target of another entity type, or any other message returns without work.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            //Extract the tracing service for use in debugging sandboxed plug-ins.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            ITracingService tracer = (ITracingService)
                serviceProvider.GetService(typeof(ITracingService));

            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Runs as the calling user; this service is used only to read the configuration record
            // that supplies the PMC service endpoint.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // ServicePointManager is static, so this setting applies process-wide; it is set
            // before any outbound call so the WCF channel uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Entity entNewInterestCategory = null;
            //Verify that an entity object is available in the context and is the correct type for this 
            //plug-in , if not return
            if (!context.InputParameters.Contains("Target") || !(context.InputParameters["Target"] is Entity))
            {
                tracer.Trace("Target is not a valid Entity object");
                return;
            }
            entNewInterestCategory = (Entity)context.InputParameters["Target"];
            // Entity names are compared after lower-casing, so a mixed-case logical name still
            // passes.
            if (entNewInterestCategory == null || !entNewInterestCategory.LogicalName.ToLower().Equals("pmc_interestcategory"))
            {
                tracer.Trace("Update is not necessary for given entity");
                return;
            }
            //Only perform this plug-in's functionality for .List.Update or .List.Create request
            try
            {
               

                    Entity entPreImage = null;
                    if ((context.MessageName == "Create") || (context.MessageName == "Update"))
                    {
                        if (context.MessageName == "Update")
                        {
                            // The indexer throws when no pre-image with this key is registered on
                            // the Update step; that exception is caught by the outer handler and
                            // stored in pmc_exceptionoccured. On Create, entPreImage stays null,
                            // so every value must come from the Target.
                            entPreImage = (Entity)context.PreEntityImages["pmc_interestcategory_preimage"];
                        }
                    
                    }
                    else
                    {
                        return;
                    }
                    // **************************************************************************
                    // Create or Edit Interest Grouping

                    string OrgToken = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();

                    CommonMethods.SetBaseCrmUrlSetting(serviceProvider);
                    tracer.Trace("Creating Interest Grouping in MailChimp");



                    //Get Parent List Id
                    string listId = GetAttributeValue( entNewInterestCategory,  entPreImage, "pmc_listid");
                    // An Update whose Target and pre-image both lack a list id ends here, leaving
                    // pmc_exceptionoccured untouched.
                    if (string.IsNullOrWhiteSpace(listId))
                    {
                        tracer.Trace("Invalid or Required parameter value(s) for List Interest Grouping process are missing.");
                        return;
                    }
                    //variable to hold grouping id
                    string groupingId = string.Empty;
                    //variable to hold grouping title
                    string groupingTitle = GetAttributeValue(entNewInterestCategory, entPreImage, "pmc_name");

                    // The MailChimp category id is taken from the pre-image only. On Create it
                    // stays empty; on Update it carries whatever a successful call wrote into
                    // pmc_mcinterestcategoryid.
                    if (entPreImage != null)
                    {
                        if (entPreImage.Contains("pmc_mcinterestcategoryid"))
                        {
                            groupingId = entPreImage.GetAttributeValue<string>("pmc_mcinterestcategoryid");
                        }
                    }

                    //If grouping title is empty or white space
                    if (string.IsNullOrWhiteSpace(groupingTitle))
                    {
                        // neither the target nor the pre-image has a name: use the category id
                        groupingTitle = groupingId;
                    }

                    tracer.Trace(string.Format("Grouping Title= {0}, Grouping Id {1}, Parent List Id {2}",
                        groupingTitle, groupingId, listId));

                    // Pre-created so the catch block below can record Success and Message on it
                    // when CreateChannel or the call throws.
                    Result<Interest> interestCategoryResult = new Result<Interest>();

                    // A new channel factory is built from the configured endpoint for this single
                    // call and disposed when the block ends.
                    using (ChannelFactory<IPMCService> channelFactory = CommonMethods.GetServiceEndpoint(
                        CommonMethods.GetConfigurationEntityValue(service)))
                    {
                        IPMCService proxy = null;
                        try
                        {
                            proxy = channelFactory.CreateChannel();
                            // The service receives an empty groupingId on Create and the stored id
                            // on Update. For example, an Update whose pre-image holds id "abc"
                            // sends the list id, "abc", the title and the token.
                            interestCategoryResult = proxy.CreateMailChimpInterest(
                                listId, groupingId, groupingTitle, OrgToken);
                        }
                        catch (Exception serviceException)
                        {
                            interestCategoryResult.Success = false;
                            string errorDetail = string.Empty;
                            // The unreachable-endpoint case is recognised by matching the
                            // lower-cased exception text and gets a short message; every other
                            // exception keeps its full ToString text, stack trace included.
                            if (serviceException.ToString().ToLower().Contains("there was no endpoint listening"))
                            {
                                errorDetail = "The MailChimp service endpoint could not be reached.";
                            }
                            else
                            {
                                errorDetail = serviceException.ToString();
                            }
                            interestCategoryResult.Message = "Error Occured while calling MailChimp service to create interest: " + errorDetail;
                        }
                        finally
                        {
                            // Only a channel that was actually created is closed (aborted when
                            // faulted), so a failure in CreateChannel does not cause a second error here.
                            if (proxy != null)
                            {
                                CommonMethods.CloseChannel(proxy);
                            }
                        }
                    }
                    
                    // A null from the service is treated as a failure, and the ternary below
                    // avoids reading Message from null.
                    if (interestCategoryResult == null || interestCategoryResult.Success != true)
                    {
                        string ErrorMsg = interestCategoryResult == null ? "No result returned." : interestCategoryResult.Message;
                       
                        tracer.Trace("Error Occured while Creating Interest category In MailChimp: " + ErrorMsg);
                        // Only the in-memory Target is changed here; no service.Update call is
                        // issued.
                        entNewInterestCategory["pmc_exceptionoccured"] = ErrorMsg;

                    }
                    else
                    {
                        tracer.Trace("Interest Category Created in Mailchimp: " + interestCategoryResult.Message);
                        // On success the error attribute is set to empty, replacing any text a
                        // failed run wrote into it.
                        entNewInterestCategory["pmc_exceptionoccured"] = string.Empty;
                        entNewInterestCategory["pmc_mcinterestcategoryid"] = interestCategoryResult.Data.Id;

                    }
                    // **************************************************************************
                
            }
            catch (Exception ex)
            {
                // The exception is logged and stored but not rethrown, so failures inside this
                // block do not fail the Create or Update message.
                string strError = "CRMBackedMCContacts: Error Occured while creating Interest category In MailChimp: " + GetErrorDetail(ex);
                tracer.Trace(strError);
                entNewInterestCategory["pmc_exceptionoccured"] = strError;
            }

            tracer.Trace("Process Exiting.");

        }

        /// <summary>
        /// Builds a one-line message from the exception. Types are compared exactly with GetType,
        /// so a subclass of TimeoutException falls through to the plain Message branch. For an
        /// organization fault, the inner fault's message is appended after " Inner Fault: ".
        /// </summary>
        private string GetErrorDetail(Exception ex)
        {
            string errorDetail = string.Empty;

            if (ex.GetType().Equals(typeof(FaultException<OrganizationServiceFault>)))
            {
                FaultException<OrganizationServiceFault> oServiceFault = (FaultException<OrganizationServiceFault>)ex;
                errorDetail = "Error Message: " + oServiceFault.Detail.Message;
                if (oServiceFault.Detail.InnerFault != null)
                    errorDetail += " Inner Fault: " + oServiceFault.Detail.InnerFault.Message;
            }
            else if (ex.GetType().Equals(typeof(System.TimeoutException)))
            {
                System.TimeoutException timeout = (System.TimeoutException)ex;
                errorDetail = "Error Message: " + timeout.Message;
                if (timeout.InnerException != null)
                    errorDetail += " Inner Fault: " + timeout.InnerException.Message;
            }
            else
            {
                errorDetail = ex.Message;
            }

            return errorDetail;
        }

        /// <summary>
        /// Fetch attribute value from a newly created or update entity and its preimage entity
        /// </summary>
        /// <param name="entNewEntity"></param>
        /// <param name="entPreImage"></param>
        /// <param name="attributeKey"></param>
        /// <returns></returns>
        private string GetAttributeValue(Entity entNewEntity, Entity entPreImage, string attributeKey)
        {

            // Contains is checked rather than the value. A Target that holds the key with a null
            // value therefore returns null and does not fall back to the pre-image; callers handle
            // that with IsNullOrWhiteSpace. Returns empty when neither entity has the key.
            if (entNewEntity.Contains(attributeKey))
            {
                return entNewEntity.GetAttributeValue<string>(attributeKey);
            }
            else
            {
                if (entPreImage != null)
                {
                    if (entPreImage.Contains(attributeKey))
                    {
                        return entPreImage.GetAttributeValue<string>(attributeKey);
                    }
                }
            }
            return string.Empty;
        }
    }
}
