/*
 * Keeps MailChimp list merge tags and CRM tag records in step, driven by a JSON array of items
 * sent from a client, and returns a JSON result holding HasError and ErrorDetail. Execute first
 * reads the list's current merge tags, leaving out built-in fields. It then either deletes every
 * item from both systems, or splits the items into updates and creates, rejects tag clashes, and
 * runs updates before creates. The first item's API key, list ID and Type choose the list and the
 * mode for the whole batch. Per-item MailChimp refusals are collected by display name, while
 * clashes and thrown errors end the call and become the error text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json;
using TelriNia.PowerMailChimp;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.MergeTags
{
    /// <summary>
    /// Runs as a POExtension: the caller passes a JSON string plus services and gets a JSON string
    /// back.
    /// </summary>
    public class UpdateDeleteMergeTags : POExtension
    {
        #region POExtensoin Override Methods
        /// <summary>Creates, updates or deletes merge tags in MailChimp and the matching CRM tag records.
        /// </summary>
        /// <param name="strParams">The JSON list of merge tag data</param>
        /// <param name="ServiceProvider">The service provider</param>
        /// <param name="OrgService">The organization service to connect with CRM</param>
        public override string Execute(string strParams, IServiceProvider ServiceProvider, IOrganizationService OrgService)
        {
            // HasError starts false and ErrorDetail starts null. The update path appends text to
            // ErrorDetail, and appending to null yields just the appended text.
            SendingResult objResult = new SendingResult();

            // Exceptions raised inside this block become an error result, so parsing, MailChimp
            // and CRM failures reach the client as text rather than as thrown exceptions.
            try
            {
                if (string.IsNullOrWhiteSpace(strParams))
                    throw new Exception("Missing Entity data from client.");

                List<MergeData> objData = JsonConvert.DeserializeObject<List<MergeData>>(strParams);
                // This snapshot is taken once, before any change. All clash checks below compare
                // against it, so items in the same batch are not checked against each other.
                List<ListMergeVarsResults> lstMergeTags = ListMergeVarsCall(objData[0].MailChimpAPIKey, objData[0].MailChimpListID);

                // Only the first item's Type is read, and it is lower-cased, so "Delete" and
                // "DELETE" also select delete mode. A null Type throws here and is returned as the
                // error message.
                if (objData[0].Type.ToLower() == "delete")// Delete records from both CRM and Mailchimp
                {
                    foreach (var objCur in objData)
                    {
                        // If the tag still exists in MailChimp, it is removed there first and the
                        // CRM record is deleted only after that succeeds. If MailChimp no longer
                        // has it, only the CRM record is deleted.
                        if (lstMergeTags.Any(x => x.Tag.Equals(objCur.CurrentMergeTag)))
                        {
                            // SavedMergeTag, when present, is the tag MailChimp currently holds,
                            // and CurrentMergeTag is the fallback. The existence check above looks
                            // only at CurrentMergeTag.
                            var blnResult = DeleteListMergeTagsMailchimp(objCur.MailChimpAPIKey, objCur.MailChimpListID,
                                string.IsNullOrWhiteSpace(objCur.SavedMergeTag) ? objCur.CurrentMergeTag : objCur.SavedMergeTag);

                            // DeleteListMergeTagsMailchimp throws instead of returning false, so a
                            // MailChimp failure ends the loop, and items already processed stay
                            // deleted.
                            if (blnResult)
                                OrgService.Delete("zipwhipsf_tag", new Guid(objCur.EntityID));
                        }
                        else
                            OrgService.Delete("zipwhipsf_tag", new Guid(objCur.EntityID));
                    }

                    // Reached only when every item in the batch was processed without an
                    // exception.
                    objResult.HasError = false;
                    objResult.ErrorDetail = "Success.";
                }
                else
                {
                    if (objData.Count <= 0)
                        throw new Exception("Missing Entity data from client.");

                    // A non-blank EntityID marks an existing CRM record to update, and a blank one
                    // marks a new tag to create. For example, items with EntityIDs "a1…", "" and
                    // "b2…" give two updates and one create.
                    List<MergeData> lstUpdateRecords = objData.Where(x => !string.IsNullOrWhiteSpace(x.EntityID)).ToList();
                    List<MergeData> lstCreateRecords = objData.Where(x => string.IsNullOrWhiteSpace(x.EntityID)).ToList();

                    // Tag matching uses Equals, so it is case-sensitive: "MMERGE3" does not clash
                    // with "mmerge3".
                    foreach (var objCur in lstCreateRecords) // Check if name exist, cannot have duplicate name
                    {
                        if (lstMergeTags.Any(x => x.Tag.Equals(objCur.CurrentMergeTag)))
                            throw new Exception("Unable to create in CRM: " + objCur.CurrentMergeTag + ", This will cause duplication in MailChimp. Please change field name and try again.");
                    }

                    // This rejects an update that renames its tag to one already present; an
                    // update that keeps its tag goes through.
                    foreach (var objCur in lstUpdateRecords) // Check old and new name
                    {
                        if (objCur.CurrentMergeTag != objCur.SavedMergeTag && lstMergeTags.Any(x => x.Tag.Equals(objCur.CurrentMergeTag)))
                            throw new Exception("Unable to create in CRM: " + objCur.CurrentMergeTag + ", This merge tag already exists in MailChimp.");
                    }

                    // Both validation loops finish before anything is written, so a clash leaves
                    // MailChimp and CRM unchanged. Updates run before creates.
                    if (lstUpdateRecords.Count > 0)
                    {
                        List<string> lstUpdateFailed = ProcessUpdateCRM(lstUpdateRecords, OrgService);
                        if (lstUpdateFailed.Count > 0) objResult.ErrorDetail += "Unable to update: " + string.Join(", ", lstUpdateFailed) + ". ";
                    }

                    if (lstCreateRecords.Count > 0)
                    {
                        List<string> lstCreateFailed = ProcessCreateCRM(lstCreateRecords, OrgService);
                        if (lstCreateFailed.Count > 0) objResult.ErrorDetail += "Unable to create: " + string.Join(", ", lstCreateFailed) + ". ";
                    }

                    // HasError comes from whether any failure text was appended. For example, one
                    // refused create gives HasError true and "Unable to create: First Name. ".
                    objResult.HasError = !string.IsNullOrEmpty(objResult.ErrorDetail);
                    objResult.ErrorDetail = objResult.HasError ? objResult.ErrorDetail : "Success.";
                }

            }
            catch (Exception ex)
            {
                objResult.HasError = true;
                objResult.ErrorDetail = ex.Message;
            }

            return JsonConvert.SerializeObject(objResult);
        }
        #endregion // POExtension Override Methods

        #region Private Methods

        /// <summary>
        /// Changes each saved MailChimp tag to the item's current tag, name and type, then rewrites
        /// the CRM record. Returns the display names that MailChimp refused. One client built from
        /// the first item's key serves all items, while each item supplies its own list ID.
        /// </summary>
        private List<string> ProcessUpdateCRM(List<MergeData> lstData, IOrganizationService objOrg)
        {
            TelriNia.PowerMailChimp.PowerMailChimp pmc = new TelriNia.PowerMailChimp.PowerMailChimp(lstData[0].MailChimpAPIKey, "MergeTags");
            List<string> lstErrorFields = new List<string>();

            foreach (var objData in lstData)
            {
                try
                {
                    MergeVar_Options objMergeOption = new MergeVar_Options();
                    objMergeOption.NewTag = objData.CurrentMergeTag;
                    // The MailChimp field name is the display name plus the lower-cased entity
                    // name. For example, "First Name" and "Contact" give "First Name--contact".
                    objMergeOption.NewName = objData.DisplayName + "--" + objData.EntityName.ToLower();
                    // Only numeric maps to Number; every other type becomes a Text field.
                    objMergeOption.Field_Type = objData.AttributeType.Equals("numeric") ? TelriNia.PowerMailChimp.Field_Type.Number :
                                                objData.AttributeType.Equals("text") ? TelriNia.PowerMailChimp.Field_Type.Text :
                                                objData.AttributeType.Equals("bit") ? TelriNia.PowerMailChimp.Field_Type.Text :
                                                objData.AttributeType.Equals("datetime") ? TelriNia.PowerMailChimp.Field_Type.Text :
                                                TelriNia.PowerMailChimp.Field_Type.Text;

                    // SavedMergeTag locates the existing MailChimp tag, and CurrentMergeTag in the
                    // options becomes its new tag.
                    bool blnResult = pmc.ListMergeVarUpdate(objData.MailChimpListID, objData.SavedMergeTag, objMergeOption); // Update Mergetag
                    if (!blnResult)
                        lstErrorFields.Add(objData.DisplayName);
                    else
                        UpdateCRM(objData, objOrg);
                }
                catch (Exception ex)
                {
                    // When MailChimp reports that the saved tag is missing, the item is rebuilt:
                    // delete in MailChimp, delete the CRM record, then create both afresh from the
                    // same data. Any other exception goes back to Execute and ends the whole call.
                    if (ex.Message.Contains("Tag does not exist"))
                    {
                        bool blnResult = DeleteListMergeTagsMailchimp(objData.MailChimpAPIKey, objData.MailChimpListID, objData.SavedMergeTag);
                        if (blnResult)
                        {
                            objOrg.Delete("zipwhipsf_tag", new Guid(objData.EntityID));

                            // The copy carries every field except Type, which ProcessCreateCRM
                            // does not read.
                            List<MergeData> lstComplete = new List<MergeData>();
                            lstComplete.Add(new MergeData()
                            {
                                AttributeType = objData.AttributeType,
                                SavedMergeTag = objData.SavedMergeTag,
                                MailChimpListID = objData.MailChimpListID,
                                MailChimpAPIKey = objData.MailChimpAPIKey,
                                EntityID = objData.EntityID,
                                CurrentMergeTag = objData.CurrentMergeTag,
                                EntityName = objData.EntityName,
                                DisplayName = objData.DisplayName,
                                SchemaName = objData.SchemaName
                            });

                            ProcessCreateCRM(lstComplete, objOrg);
                        }
                    }
                    else
                        throw ex;
                }
            }

            return lstErrorFields;
        }

        /// <summary>
        /// Adds each tag to MailChimp and creates the CRM record only when MailChimp accepts it.
        /// Refusals are collected by display name, and exceptions from the add call are not caught
        /// here.
        /// </summary>
        private List<string> ProcessCreateCRM(List<MergeData> lstData, IOrganizationService objOrg)
        {
            TelriNia.PowerMailChimp.PowerMailChimp pmc = new TelriNia.PowerMailChimp.PowerMailChimp(lstData[0].MailChimpAPIKey, "MergeTags");
            List<string> lstErrorFields = new List<string>();

            foreach (var objData in lstData)
            {
                MergeVar_Options objMergeOption = new MergeVar_Options();
                // This uses the same mapping as updates: only an exact, case-sensitive "numeric"
                // gives Number, and any other value gives Text.
                objMergeOption.Field_Type = objData.AttributeType.Equals("numeric") ? TelriNia.PowerMailChimp.Field_Type.Number :
                                            objData.AttributeType.Equals("text") ? TelriNia.PowerMailChimp.Field_Type.Text :
                                            objData.AttributeType.Equals("bit") ? TelriNia.PowerMailChimp.Field_Type.Text :
                                            objData.AttributeType.Equals("datetime") ? TelriNia.PowerMailChimp.Field_Type.Text :
                                            TelriNia.PowerMailChimp.Field_Type.Text;
                bool blnResult = pmc.ListMergeVarAdd(objData.MailChimpListID, objData.CurrentMergeTag, objData.DisplayName + "--" + objData.EntityName.ToLower(), objMergeOption); // Create Mergetag
                if (!blnResult)
                    lstErrorFields.Add(objData.DisplayName);
                else
                    CreateCRM(objData, objOrg);
            }

            return lstErrorFields;
        }

        /// <summary>
        /// The new tag record mirrors the MailChimp tag. Its name joins display name and tag, for
        /// example "First Name Tag MMERGE3".
        /// </summary>
        private void CreateCRM(MergeData objData, IOrganizationService objOrg)
        {
            Entity objEntity = new Entity("zipwhipsf_tag");
            objEntity["zipwhipsf_entityname"] = objData.EntityName;
            objEntity["zipwhipsf_displayname"] = objData.DisplayName;
            objEntity["zipwhipsf_listid"] = objData.MailChimpListID;
            objEntity["zipwhipsf_mergetag"] = objData.CurrentMergeTag;
            objEntity["zipwhipsf_schemaname"] = objData.SchemaName;
            objEntity["zipwhipsf_fieldtype"] = objData.AttributeType;
            objEntity["zipwhipsf_name"] = objData.DisplayName + " Tag " + objData.CurrentMergeTag;

            objOrg.Create(objEntity);
        }

        /// <summary>
        /// The existing record is addressed by EntityID, which must parse as a Guid. The same Guid
        /// is set both as Id and as the primary key attribute, and every mirrored field is
        /// overwritten.
        /// </summary>
        private void UpdateCRM(MergeData objData, IOrganizationService objOrg)
        {
            Entity objEntity = new Entity();
            objEntity.LogicalName = "zipwhipsf_tag";
            objEntity.Id = new Guid(objData.EntityID);
            objEntity["zipwhipsf_tagid"] = new Guid(objData.EntityID);
            objEntity["zipwhipsf_entityname"] = objData.EntityName;
            objEntity["zipwhipsf_displayname"] = objData.DisplayName;
            objEntity["zipwhipsf_listid"] = objData.MailChimpListID;
            objEntity["zipwhipsf_mergetag"] = objData.CurrentMergeTag;
            objEntity["zipwhipsf_schemaname"] = objData.SchemaName;
            objEntity["zipwhipsf_fieldtype"] = objData.AttributeType;
            objEntity["zipwhipsf_name"] = objData.DisplayName + " Tag " + objData.CurrentMergeTag;

            objOrg.Update(objEntity);
        }

        /// <summary>
        /// Returns true or throws; a false result from MailChimp becomes an exception.
        /// </summary>
        private bool DeleteListMergeTagsMailchimp(string strAPIKey, string strListID, string strMergeTagName)
        {         
            TelriNia.PowerMailChimp.PowerMailChimp pmc = new TelriNia.PowerMailChimp.PowerMailChimp(strAPIKey, "MergeTags");

            bool blnResult = pmc.ListMergeVarDel(strListID, strMergeTagName); // Delete Contact Attribute
            if (!blnResult)
                throw new Exception("Failed to Delete Contact Attribute.");

            return blnResult;
        }

        private List<ListMergeVarsResults> ListMergeVarsCall(string strAPIKey, string strListID)
        {
            TelriNia.PowerMailChimp.PowerMailChimp pmc = new TelriNia.PowerMailChimp.PowerMailChimp(strAPIKey, "MergeTags");
            List<ListMergeVarsResults> lstMergeTags = pmc.ListMergeVars(strListID);

            // Built-in list fields are filtered out. A client item naming one of them therefore
            // looks absent from MailChimp: its create is not blocked and its delete skips the
            // MailChimp call.
            return lstMergeTags.Where(x => !x.Tag.Equals("EMAIL") &&
                                   !x.Tag.Equals("LID") &&
                                   !x.Tag.Equals("EUID") &&
                                   !x.Tag.Equals("PHONE") &&
                                   !x.Tag.Equals("MC_LANGUAGE")).ToList();
        }
        #endregion // Private Methods

        #region JSON Objects
        /// <summary>
        /// Holds one client item. Property names must match the JSON keys for deserialization. All
        /// values are strings, and EntityID must parse as a Guid wherever it is used.
        /// </summary>
        internal class MergeData
        {
            public string EntityID { get; set; }
            public string MailChimpAPIKey { get; set; }
            public string MailChimpListID { get; set; }
            public string Type { get; set; }
            public string DisplayName { get; set; }
            public string SchemaName { get; set; }
            public string EntityName { get; set; }
            public string AttributeType { get; set; }
            public string CurrentMergeTag { get; set; }
            public string SavedMergeTag { get; set; }
        }

        /// <summary>
        /// Serialized as the reply. ErrorDetail holds either "Success." or the gathered failure
        /// text.
        /// </summary>
        internal class SendingResult
        {
            [DefaultValue(false)]
            public bool HasError { get; set; }
            public string ErrorDetail { get; set; }
        }
        #endregion // JSON Objects
    }
}
