/*
 * Validates a JSON batch of merge-tag edits and applies it both to a MailChimp list, through a WCF
 * service channel, and to po_mergetag records in CRM. Execute parses the batch and reads the
 * list's current custom merge fields once. The first item's Type picks a delete pass or a save
 * pass, and a save pass checks capacity and duplicates before any remote write. Creates run before
 * updates, and each CRM record is written only after its remote call reports success. Every
 * outcome, including thrown exceptions, comes back as a serialized MergeTagResult.
 */
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.MergeTags
{
    /// <summary>
    /// Extension entry point whose Execute turns a JSON parameter string into a JSON result string.
    /// The private helpers each open their own service channel and follow the same close-or-abort
    /// pattern.
    /// </summary>
    public class UpdateDeleteMergeTags : POExtension
    {
        public UpdateDeleteMergeTags() : base()
        {
        }


        /// <summary>
        /// Returns a serialized MergeTagResult in every case. For example, a clean run gives
        /// HasError false and ErrorDetail "Processing complete.", and any exception reaching the
        /// outer catch gives HasError true and its message.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            MergeTagResult result = new MergeTagResult();
            try
            {
                // Verify input
                if (string.IsNullOrWhiteSpace(strParams))
                    throw new Exception("Parameters cannot be empty.");

                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                // Only the payload length is traced, not its contents.
                tracingService.Trace("Parameters received:");
                tracingService.Trace($"Parameters length: {strParams.Length}");

                // The token passed to every remote call is built from the organization's id and
                // name taken from the plugin context.
                string authToken = new OrgToken(context.OrganizationId, context.OrganizationName).ToTokenString();

                // Any failure to parse or index the batch reaches the outer catch and is reported
                // as an error result.
                List<TagObject> tags = JsonConvert.DeserializeObject<List<TagObject>>(strParams);

                // The remote list is read once, using the first tag's list id, and every check
                // below compares against this one snapshot.
                ListOfMergeFields current = RetrieveMCMergeTags(service, tags[0].MailChimpListID, authToken, tracingService);

                tracingService.Trace("Successfully retrieved response!");

                // The operation type is read only from the first item, and the whole batch follows
                // it. Any other value, in any letter case, is treated as a save.
                if (tags[0].Type.ToLower() == "delete")
                {
                    tracingService.Trace("Processing deletion");
                    foreach (TagObject tagObject in tags)
                    {
                        // If the tag is no longer on the remote list, only the CRM record is
                        // removed. If it is still there, the CRM record is deleted only after the
                        // remote delete succeeds, so a failed remote delete keeps both in place
                        // and is reported.
                        if (current.MergeFields.Any(mf => mf.Tag.Equals(tagObject.CurrentMergeTag)))
                        {
                            // The remote field is located by its saved tag when one is present,
                            // otherwise by the current tag.
                            bool isTagDeleted = DeleteMailChimpMergeTag(
                                authToken,
                                tagObject.MailChimpListID,
                                string.IsNullOrWhiteSpace(tagObject.SavedMergeTag) ? tagObject.CurrentMergeTag : tagObject.SavedMergeTag,
                                service,
                                tracingService);
                            // A service communication or timeout failure inside the delete call is
                            // thrown instead, which abandons the remaining tags and replaces any
                            // accumulated ErrorDetail in the outer catch.
                            if (isTagDeleted)
                                service.Delete("po_mergetag", new Guid(tagObject.EntityID));
                            else
                                result.ErrorDetail += "Unable to delete tag \"" + tagObject.CurrentMergeTag + "\" from MailChimp. ";
                        }
                        else
                            service.Delete("po_mergetag", new Guid(tagObject.EntityID));
                    }
                    // Any accumulated message marks the result as failed, and only an empty one
                    // becomes "Processing complete."
                    result.HasError = !string.IsNullOrEmpty(result.ErrorDetail);
                    result.ErrorDetail = result.HasError ? result.ErrorDetail : "Processing complete.";
                    tracingService.Trace("Done processing deletion.");
                }
                else // save operation
                {
                    if (tags.Count <= 0)
                        throw new Exception("No data passed to internal method.");

                    // Items without a CRM record id are new tags, and items with one are existing
                    // records to update.
                    List<TagObject> tagsToCreate = tags.Where(tag => string.IsNullOrWhiteSpace(tag.EntityID)).ToList();
                    List<TagObject> tagsToUpdate = tags.Where(tag => !string.IsNullOrWhiteSpace(tag.EntityID)).ToList();

                    // The count excludes the five default fields filtered out in
                    // RetrieveMCMergeTags. For example, 28 custom fields plus 3 new tags gives 31,
                    // which is rejected before anything is written, while 27 plus 3 gives 30 and
                    // passes.
                    if (current.MergeFields.Count + tagsToCreate.Count > 30)
                    {
                        result.HasError = true;
                        result.ErrorDetail = "Maximum tags allowed per MailChimp list will be exceeded. Please delete existing tags to proceed.";
                        tracingService.Trace($"{result}");
                        return JsonConvert.SerializeObject(result);
                    }

                    // The comparison is an exact, case-sensitive match against the remote tags, so
                    // "FNAME" and "fname" are not treated as duplicates.
                    foreach (TagObject tagObject in tagsToCreate)
                    {
                        if (current.MergeFields.Any(mf => mf.Tag.Equals(tagObject.CurrentMergeTag)))
                        {
                            result.HasError = true;
                            result.ErrorDetail += "Duplicate tag \"" + tagObject.CurrentMergeTag + "\". Please delete duplicate tags to proceed.";
                        }
                    }

                    // Validation failures return before any remote or CRM write, so a rejected
                    // batch changes nothing.
                    if (result.HasError)
                        return JsonConvert.SerializeObject(result);

                    // An existing record is also rejected when it changes its tag to one that
                    // already appears on the list.
                    foreach (TagObject tagObject in tagsToUpdate)
                    {
                        // An update that keeps its saved tag is not compared, because its own
                        // field is already on the list.
                        if (tagObject.CurrentMergeTag != tagObject.SavedMergeTag && current.MergeFields.Any(mf => mf.Tag.Equals(tagObject.CurrentMergeTag)))
                        {
                            result.HasError = true;
                            result.ErrorDetail += "Duplicate tag \"" + tagObject.CurrentMergeTag + "\". Please delete duplicate tags to proceed.";
                        }
                    }

                    if (result.HasError)
                        return JsonConvert.SerializeObject(result);

                    // Creates run before updates. Create errors replace ErrorDetail, joined one
                    // per line.
                    List<string> createErrors = null;
                    if (tagsToCreate.Count > 0)
                        createErrors = CreateMergeTags(tagsToCreate, service, authToken, tracingService);

                    if (createErrors != null && createErrors.Count > 0)
                    {
                        result.HasError = true;
                        result.ErrorDetail = string.Join(Environment.NewLine, createErrors);
                    }

                    tracingService.Trace("Finished creating merge tags");


                    // Update errors are appended after any create errors in the same ErrorDetail.
                    List<string> updateErrors = null;
                    if (tagsToUpdate.Count > 0)
                        updateErrors = UpdateMergeTags(tagsToUpdate, service, authToken, tracingService);

                    if (updateErrors != null && updateErrors.Count > 0)
                    {
                        result.HasError = true;
                        result.ErrorDetail += string.Join(Environment.NewLine, updateErrors);
                    }

                    // Only a run without any create or update error reports "Processing complete."
                    if (!result.HasError)
                    {
                        result.HasError = false;
                        result.ErrorDetail = "Processing complete.";
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message alone is returned, replacing any detail gathered before
                // the exception.
                result.HasError = true;
                result.ErrorDetail = ex.Message;
            }

            return JsonConvert.SerializeObject(result);
        }


        /// <summary>
        /// Sends each existing tag to MailChimp on its own channel and updates its CRM record on
        /// success. It returns the remote failure messages. Exceptions are rethrown unless their
        /// message contains "not found", which triggers a delete-and-recreate of that tag.
        /// </summary>
        List<string> UpdateMergeTags(List<TagObject> mctags, IOrganizationService service, string _authToken, ITracingService tracingService)
        {
            tracingService.Trace("Udpating merge tag");
            List<string> errList = new List<string>();

            foreach (TagObject mct in mctags)
            {
                try
                {
                    // The remote field name adds the lower-cased entity name. For example,
                    // DisplayName "Account Number" with EntityName "Account" becomes "Account
                    // Number (account)".
                    MergeField mcFldObj = new MergeField
                    {
                        Name = mct.DisplayName + " (" + mct.EntityName.ToLower() + ")",
                        Tag = mct.CurrentMergeTag
                    };
                    // Only the four numeric attribute types map to number, and every other type,
                    // datetime included, is sent as text here.
                    if (mct.AttributeType.Equals("int") || mct.AttributeType.Equals("bigint") || mct.AttributeType.Equals("money") || mct.AttributeType.Equals("decimal"))
                    {
                        mcFldObj.Type = FieldType.number.ToString();
                    }
                    else
                    {
                        mcFldObj.Type = FieldType.text.ToString();
                    }
                    mcFldObj.ListId = mct.MailChimpListID;

                    Result<MergeField> result = new Result<MergeField>();
                    tracingService.Trace("Get service URL: ");
                    ICommunicationObject channel = null;
                    IPMCService proxy = null;

                    // A fresh channel is opened for each tag, so a failure on one tag does not
                    // leave a shared channel faulted for the next.
                    try
                    {
                        var factory = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                        proxy = factory.CreateChannel();
                        channel = (ICommunicationObject)proxy;
                        // The saved tag identifies the remote field to change, and mcFldObj
                        // carries the new tag.
                        result = proxy.UpdateMailChimpMergeField(mcFldObj, mct.MailChimpListID, mct.SavedMergeTag, _authToken);

                        channel.Close();
                    }
                    catch (CommunicationException ce)
                    {
                        // A communication failure aborts the channel rather than closing it. The
                        // exception is rethrown wrapped and is caught by the outer per-tag catch.
                        channel?.Abort();
                        throw new InvalidPluginExecutionException($"WCF Service Communication Error: ", ce);
                    }
                    catch (TimeoutException te)
                    {
                        channel?.Close();
                        throw new InvalidPluginExecutionException($"Operation Timeout Error: ", te);
                    }
                    catch (Exception ex)
                    {
                        // Other failures are turned into a failed result instead of an exception.
                        // Any message containing "timed" is shortened to "Network unavailable."
                        result.Success = false;
                        string message = string.Empty;
                        if (ex.ToString().ToLower().Contains("timed"))
                        {
                            message = "Network unavailable.";
                        }
                        else
                        {
                            message = ex.ToString();
                        }
                        result.Message = $"Something went wrong. {message}";
                        channel?.Close();
                    }
                    finally
                    {
                        // Abort releases a channel that did not reach the Closed state, for
                        // example when Close itself failed or was never reached.
                        if (channel != null && channel.State != CommunicationState.Closed)
                        {
                            channel.Abort();
                        }
                    }
                    tracingService.Trace("Successfully retrieved response!");

                    // A failed remote update leaves the CRM record unchanged and records the
                    // message.
                    if (!result.Success)
                    {
                        errList.Add(result.Message);
                    }
                    else
                    {
                        MarkTagAsPushedToCRM(mct, service);
                    }
                }
                catch (Exception ex)
                {
                    // On a "not found" message, the remote field under the saved tag is deleted.
                    // If that succeeds, the CRM record is deleted and the tag is recreated as a
                    // new remote field and a new po_mergetag record.
                    if (ex.Message.Contains("not found"))
                    {
                        if (DeleteMailChimpMergeTag(_authToken, mct.MailChimpListID, mct.SavedMergeTag, service, tracingService))
                        {
                            service.Delete("po_mergetag", new Guid(mct.EntityID));
                            // The copy carries every property except Type, which CreateMergeTags
                            // does not read.
                            List<TagObject> recreateTags = new List<TagObject>
                            {
                                new TagObject
                                {
                                    AttributeType = mct.AttributeType,
                                    SavedMergeTag = mct.SavedMergeTag,
                                    MailChimpListID = mct.MailChimpListID,
                                    MailChimpAPIKey = mct.MailChimpAPIKey,
                                    EntityID = mct.EntityID,
                                    CurrentMergeTag = mct.CurrentMergeTag,
                                    EntityName = mct.EntityName,
                                    DisplayName = mct.DisplayName,
                                    SchemaName = mct.SchemaName
                                }
                            };
                            CreateMergeTags(recreateTags, service, _authToken, tracingService);
                        }
                    }
                    else
                        throw;
                }
            }
            return errList;
        }


        /// <summary>
        /// Creates all given tags over one shared channel, collecting the remote failure messages.
        /// CRM records are written afterwards, and only for the tags the service accepted. If the
        /// loop throws, the method rethrows before any record is written.
        /// </summary>
        List<string> CreateMergeTags(List<TagObject> mctags, IOrganizationService service, string _authToken, ITracingService tracingService)
        {
            tracingService.Trace("Creating merge tag");
            List<string> errList = new List<string>();
            List<TagObject> returnTags = new List<TagObject>();
            ICommunicationObject channel = null;
            IPMCService proxy = null;

            try
            {
                var factory = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                tracingService.Trace("Get service URL: ");
                proxy = factory.CreateChannel();
                channel = (ICommunicationObject)proxy;

                foreach (TagObject mct in mctags)
                {
                    MergeField mcFldObj = new MergeField
                    {
                        Name = mct.DisplayName + " (" + mct.EntityName.ToLower() + ")",
                        Tag = mct.CurrentMergeTag,
                        ListId = mct.MailChimpListID
                    };
                    tracingService.Trace("MergeField Name: " + mcFldObj.Name + " AttributeType: " + mct.AttributeType);
                    // Numeric types map to number, datetime maps to date, and anything else maps
                    // to text.
                    if (mct.AttributeType.Equals("int") || mct.AttributeType.Equals("bigint") || mct.AttributeType.Equals("money") || mct.AttributeType.Equals("decimal"))
                    {
                        mcFldObj.Type = FieldType.number.ToString();
                    }
                    else if (mct.AttributeType.Equals("datetime"))
                    {
                        mcFldObj.Type = FieldType.date.ToString();
                    }
                    else
                    {
                        mcFldObj.Type = FieldType.text.ToString();
                    }
                    // A rejected tag only adds its message and does not stop the remaining tags.
                    var result = proxy.CreateMailChimpMergeField(mcFldObj, mct.MailChimpListID, _authToken);

                    //store in list to create custom field on this list for tags
                    if (!result.Success)
                    {
                        errList.Add(result.Message);
                    }
                    else
                    {
                        returnTags.Add(mct);
                    }
                }
                // The channel is closed before any CRM writes, so record creation happens outside
                // the service call.
                channel.Close();
            }
            catch (CommunicationException ce)
            {
                channel?.Abort();
                throw new InvalidPluginExecutionException($"WCF Service Communication Error: ", ce);
            }
            catch (TimeoutException te)
            {
                channel?.Close();
                throw new InvalidPluginExecutionException($"Operation Timeout Error: ", te);
            }
            catch (Exception)
            {
                // Any other failure closes the channel and propagates unchanged to Execute.
                channel?.Close();
                throw;
            }
            finally
            {
                if (channel != null && channel.State != CommunicationState.Closed)
                {
                    channel.Abort();
                }
            }
            //Create all merge tags that are not there in CRM
            tracingService.Trace("Creating non-existing merge tags");
            // Each accepted tag gets its own new po_mergetag record, written one at a time.
            if (returnTags != null && returnTags.Count > 0)
            {
                tracingService.Trace("Return tags updated");
                foreach (TagObject item in returnTags)
                {
                    //create a custom attribute in po_mergetag 
                    CreateCustomMergeTag(item, service);
                }
            }
            return errList;
        }


        /// <summary>
        /// Creates a po_mergetag record from the tag's values. For example, DisplayName "Account
        /// Number" with tag "ACCTNUM" gives the name "Account Number (ACCTNUM)".
        /// </summary>
        void CreateCustomMergeTag(TagObject mct, IOrganizationService service)
        {
            Entity MCTagObj = new Entity("po_mergetag");

            MCTagObj["po_entity_name"] = mct.EntityName;
            MCTagObj["po_customattributename"] = mct.DisplayName;
            MCTagObj["po_mailchimp_listid"] = mct.MailChimpListID;
            MCTagObj["po_mergetags"] = mct.CurrentMergeTag;
            MCTagObj["po_attributeschemaname"] = mct.SchemaName;
            MCTagObj["po_attributetype"] = mct.AttributeType;
            // The record name is the display name, followed by the merge tag in brackets.
            MCTagObj["po_name"] = mct.DisplayName + @" (" + mct.CurrentMergeTag + ")";

            service.Create(MCTagObj);
        }


        /// <summary>
        /// Overwrites every mapped field of the existing po_mergetag record identified by EntityID,
        /// so the record reflects the current tag after a successful remote update. It throws if
        /// EntityID is not a valid Guid.
        /// </summary>
        void MarkTagAsPushedToCRM(TagObject updatedMCTagObj, IOrganizationService service)
        {
            Entity MCTagObj = new Entity();
            MCTagObj.LogicalName = "po_mergetag";
            MCTagObj.Id = new Guid(updatedMCTagObj.EntityID);
            MCTagObj["po_mergetagid"] = new Guid(updatedMCTagObj.EntityID);
            MCTagObj["po_entity_name"] = updatedMCTagObj.EntityName;
            MCTagObj["po_customattributename"] = updatedMCTagObj.DisplayName;
            MCTagObj["po_mailchimp_listid"] = updatedMCTagObj.MailChimpListID;
            MCTagObj["po_mergetags"] = updatedMCTagObj.CurrentMergeTag;
            MCTagObj["po_attributeschemaname"] = updatedMCTagObj.SchemaName;
            MCTagObj["po_attributetype"] = updatedMCTagObj.AttributeType;
            MCTagObj["po_name"] = updatedMCTagObj.DisplayName + @" (" + updatedMCTagObj.CurrentMergeTag + ")";
            service.Update(MCTagObj);
        }


        /// <summary>
        /// Deletes one remote merge field on its own channel and returns whether the service
        /// reported success. Communication and timeout failures are thrown wrapped instead of
        /// returning false.
        /// </summary>
        bool DeleteMailChimpMergeTag(string _authToken, string _listId, string savedMergeTag, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace($"Deleting merge tag with saved tag id:{savedMergeTag}");
            var result = new Result<bool>();
            ICommunicationObject channel = null;
            IPMCService proxy = null;

            try
            {
                var factory = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                tracingService.Trace("Get service URL: ");
                proxy = factory.CreateChannel();
                channel = (ICommunicationObject)proxy;
                result = proxy.DeleteMailChimpMergeField(savedMergeTag, _listId, _authToken);

                channel.Close();
            }
            catch (CommunicationException ce)
            {
                channel?.Abort();
                throw new InvalidPluginExecutionException($"WCF Service Communication Error: ", ce);
            }
            catch (TimeoutException te)
            {
                channel?.Close();
                throw new InvalidPluginExecutionException($"Operation Timeout Error: ", te);
            }
            catch (Exception ex)
            {
                // Any other exception yields false, and its message is kept only in the local
                // result, which callers never see.
                result.Success = false;
                string message = string.Empty;
                if (ex.ToString().ToLower().Contains("timed"))
                {
                    message = "Network unavailable.";
                }
                else
                {
                    message = ex.ToString();
                }
                result.Message = $"Something went wrong. {message}";
                channel?.Close();
            }
            finally
            {
                if (channel != null && channel.State != CommunicationState.Closed)
                {
                    channel.Abort();
                }
            }
            tracingService.Trace("Deleted result:" + savedMergeTag);
            // Callers use this flag to decide whether the matching CRM record may be deleted.
            return result.Success;
        }


        /// <summary>
        /// Reads the list's merge fields on its own channel and keeps only the custom ones. On any
        /// failure, the object is returned as constructed, without the list's fields.
        /// </summary>
        ListOfMergeFields RetrieveMCMergeTags(IOrganizationService service, string _listId, string _authToken, ITracingService tracingService)
        {
            ListOfMergeFields currentFields = new ListOfMergeFields();
            Result<ListOfMergeFields> result = new Result<ListOfMergeFields>();
            ICommunicationObject channel = null;
            IPMCService proxy = null;

            try
            {
                var factory = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                tracingService.Trace("Get service URL");
                proxy = factory.CreateChannel();
                channel = (ICommunicationObject)proxy;
                result = proxy.RetrieveMailChimpListMergeFields(_listId, _authToken);

                channel.Close();
            }
            catch (CommunicationException ce)
            {
                channel?.Abort();
                throw new InvalidPluginExecutionException($"WCF Service Communication Error: ", ce);
            }
            catch (TimeoutException te)
            {
                channel?.Close();
                throw new InvalidPluginExecutionException($"Operation Timeout Error: ", te);
            }
            catch (Exception ex)
            {
                result.Success = false;
                string message = string.Empty;
                if (ex.ToString().ToLower().Contains("timed"))
                {
                    message = "Network unavailable.";
                }
                else
                {
                    message = ex.ToString();
                }
                result.Message = $"Something went wrong. {message}";
                channel?.Close();
            }
            finally
            {
                if (channel != null && channel.State != CommunicationState.Closed)
                {
                    channel.Abort();
                }
            }
            tracingService.Trace("Successfully retrieved response!");

            if (result != null && result.Success)
            {
                // The five default fields are dropped by their exact display names, so the
                // capacity and duplicate checks in Execute count only custom fields.
                currentFields.MergeFields = result.Data.MergeFields.Where(_ =>
                !_.Name.Equals("Email Address")
                && !_.Name.Equals("Address")
                && !_.Name.Equals("First Name")
                && !_.Name.Equals("Last Name")
                && !_.Name.Equals("Phone Number")
                ).ToList<MergeField>();
            }

            return currentFields;
        }

        /// <summary>
        /// One item of the JSON batch. An empty EntityID means a tag to create. SavedMergeTag is
        /// the tag currently stored on MailChimp, and CurrentMergeTag is the tag wanted now.
        /// </summary>
        internal class TagObject
        {
            string _id;
            string _apikey;
            string _listid;
            string _type;
            string _displayname;
            string _schemaname;
            string _entityname;
            string _attributetype;
            string _crmmergetag;
            string _savedmergetag;
            public TagObject()
            {
            }
            public string EntityID { get { return _id; } set { _id = value; } }
            public string MailChimpAPIKey { get { return _apikey; } set { _apikey = value; } }
            public string MailChimpListID { get { return _listid; } set { _listid = value; } }
            public string Type { get { return _type; } set { _type = value; } }
            public string DisplayName { get { return _displayname; } set { _displayname = value; } }
            public string SchemaName { get { return _schemaname; } set { _schemaname = value; } }
            public string EntityName { get { return _entityname; } set { _entityname = value; } }
            public string AttributeType { get { return _attributetype; } set { _attributetype = value; } }
            public string CurrentMergeTag { get { return _crmmergetag; } set { _crmmergetag = value; } }
            public string SavedMergeTag { get { return _savedmergetag; } set { _savedmergetag = value; } }
        }

        /// <summary>
        /// Outcome returned to the caller as JSON. With default serializer settings, HasError is
        /// written even when false.
        /// </summary>
        internal class MergeTagResult
        {
            public MergeTagResult()
            {
            }

            bool _hasError;
            string _errorDetail;

            [System.ComponentModel.DefaultValue(false)]
            public bool HasError { get { return _hasError; } set { _hasError = value; } }
            public string ErrorDetail { get { return _errorDetail; } set { _errorDetail = value; } }
        }
    }
}
