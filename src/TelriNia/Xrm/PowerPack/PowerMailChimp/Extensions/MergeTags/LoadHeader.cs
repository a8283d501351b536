/*
 * Builds the JSON data for a merge-tag mapping screen by combining the lists returned by a remote
 * MailChimp service with attribute metadata for the account, contact and lead entities. Execute
 * parses a pipe-separated parameter string and builds a client token with GetStorageValue, which
 * derives it from the active user id through the hex and encryption helpers. It then calls the
 * service over a WCF channel and, on success, loads metadata for the chosen entities through
 * GetEntityMetadata. Every failure inside its main try block is turned into HasError and
 * ErrorDetail on a LoadMergeTagsModel, so callers get a serialized model rather than an exception.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.MergeTags
{
    /// <summary>
    /// Extension whose only entry point is the Execute override; all other members are helpers or
    /// data shapes for its JSON result.
    /// </summary>
    public class LoadHeader : POExtension
    {
        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadHeader"/> class.
        /// </summary>
        public LoadHeader()
        {
        }

        #endregion Public Constructors

        #region Private Methods

        /// <summary>
        /// Asks the organization service for one entity's attribute metadata and returns a row per
        /// attribute that is customizable and has a label in the user's language, sorted by display
        /// name.
        /// </summary>
        private List<EntityMetaData> GetEntityMetadata(String entityName, IOrganizationService service, ITracingService TRACE)
        {
            TRACE.Trace("GetEntityMetadata " + entityName);

            RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest();
            retrieveEntityRequest.EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes;
            retrieveEntityRequest.LogicalName = entityName;
            // new Guid() is Guid.Empty, so the entity is found by LogicalName alone;
            // RetrieveAsIfPublished false returns only published metadata.
            retrieveEntityRequest.MetadataId = new Guid();
            retrieveEntityRequest.RetrieveAsIfPublished = false;

            RetrieveEntityResponse response = (RetrieveEntityResponse)service.Execute(retrieveEntityRequest);

            List<EntityMetaData> lstEMDC = new List<EntityMetaData>();

            foreach (var attribute in response.EntityMetadata.Attributes)
            {
                // Attributes without a user-localized display name are skipped here, so no row
                // ever has a null DisplayName for the later sort.
                if (attribute.DisplayName.UserLocalizedLabel != null && attribute.IsCustomizable.Value.Equals(true))
                {
                    // AttributeType becomes the enum name, for example "String" or "Lookup", or an
                    // empty string when the type has no value.
                    lstEMDC.Add(new EntityMetaData { DisplayName = attribute.DisplayName.UserLocalizedLabel.Label, EntityName = response.EntityMetadata.LogicalName, SchemaName = attribute.SchemaName, AttributeType = attribute.AttributeType.HasValue ? attribute.AttributeType.Value.ToString() : string.Empty });
                }
            }

            TRACE.Trace("GetEntityMetadata finished for " + entityName);

            return lstEMDC.OrderBy(metadata => metadata.DisplayName).ToList();
        }

        /// <summary>
        /// BitConverter yields "0A-FF" for bytes {0x0A, 0xFF}; dropping the dashes gives uppercase
        /// "0AFF".
        /// </summary>
        private static string ByteArrayToString(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            return hex.Replace("-", "");
        }

        /// <summary>
        /// Reads two hex digits per byte, so "0AFF" becomes {0x0A, 0xFF}; an odd-length string
        /// throws on its last Substring, and ByteArrayToString only ever produces even lengths.
        /// </summary>
        private static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Fixed bytes passed as the PBKDF2 salt in EncryptData, so the same password always
        /// derives the same key and IV.
        /// </summary>
        private static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        /// <summary>
        /// Encrypts with Rijndael using a key and IV derived from the password, returning the raw
        /// ciphertext.
        /// </summary>
        private static byte[] EncryptData(byte[] dataToProtect, string encryptionPassword)
        {
            System.Security.Cryptography.Rijndael cspp = System.Security.Cryptography.Rijndael.Create();
            System.Security.Cryptography.Rfc2898DeriveBytes rfc2898 = new System.Security.Cryptography.Rfc2898DeriveBytes(encryptionPassword, initVectorBytes);
            // The key takes the first 32 derived bytes and the IV the next 16, because successive
            // GetBytes calls continue one stream; swapping these two lines would change both
            // values.
            cspp.Key = rfc2898.GetBytes(32);
            cspp.IV = rfc2898.GetBytes(16);

            var ms = new MemoryStream();

            var cs = new System.Security.Cryptography.CryptoStream(ms, cspp.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
            cs.Write(dataToProtect, 0, dataToProtect.Length);
            // Closing the CryptoStream writes the final padded block; reading ms before this would
            // miss it, and ToArray still works on the closed MemoryStream.
            cs.Close();

            return ms.ToArray();
        }

        /// <summary>
        /// Expects strParams like "ApiKey=abc|EntityAttributes=[...]" and always returns the model
        /// as JSON, with errors recorded in HasError and ErrorDetail.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            LoadMergeTagsModel model = new LoadMergeTagsModel();

            ITracingService TRACE = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            try
            {
                if (string.IsNullOrWhiteSpace(strParams))
                {
                    throw new Exception("Params invalid");
                }

                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                TRACE.Trace("LoadHeader execution started");

                // Each pair is split on every '=', and only the part before the second '=' is kept
                // as the value, so values containing '=' or '|' are cut short; a pair with no '='
                // or a repeated key throws and ends in the outer catch.
                var parameters = strParams.Split('|').Select(kvp => kvp.Split('=')).ToDictionary(s => s[0], s => s[1]);

                var apiKeyValue = parameters["ApiKey"];

                // A missing ApiKey throws KeyNotFoundException on the line above, and the value
                // "NOTFOUND" is rejected here; both cases reach the outer catch.
                if (apiKeyValue == "NOTFOUND") throw new Exception("Params invalid");

                TRACE.Trace("Config value retrieved");

                OrgToken token = new OrgToken(context.OrganizationId, context.OrganizationName);

                // This encrypted user-id hex is sent after the organization token, joined with
                // '|', as the service request argument.
                string ClientLicenseToken = GetStorageValue(service, TRACE);

                Result<TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.ListOfLists> MailChimpList = new Result<TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.ListOfLists>();

                ICommunicationObject channel = null;

                IPMCService proxy = null;

                try
                {
                    var serviceUrl = CommonMethods.GetMailChimpURL(service);

                    ChannelFactory<IPMCService> channelFactory = CommonMethods.GetChannelFactory(serviceUrl);
                    TRACE.Trace("channelFactory Created");

                    proxy = channelFactory.CreateChannel();
                    channel = proxy as ICommunicationObject;

                    // The reply can be null, which the check after the try reports as "No
                    // request".
                    MailChimpList = proxy.RetrieveMailChimpLists($"{token.ToTokenString()}|{ClientLicenseToken}");

                    channel.Close();
                }
                catch (CommunicationException communicationException)
                {
                    channel?.Abort();
                    // This exception, like the timeout one below, is caught by the outer catch, so
                    // the caller sees HasError with this message instead of a thrown error.
                    throw new InvalidPluginExecutionException("Communication with the service failed", communicationException);
                }
                catch (TimeoutException timeoutException)
                {
                    channel?.Close();
                    throw new InvalidPluginExecutionException("The service request timed out", timeoutException);
                }
                catch (Exception serviceException)
                {
                    // Any other failure is kept in the result rather than rethrown, so the Success
                    // check below routes it to the error branch with this message.
                    MailChimpList.Success = false;
                    string errorMessage = string.Empty;

                    if (serviceException.ToString().ToLower().Contains("timed out"))
                    {
                        errorMessage = "The service request timed out";
                    }
                    else
                    {
                        errorMessage = serviceException.ToString();
                    }

                    MailChimpList.Message = "Retrieve MailChimp Lists failed: " + errorMessage;
                    channel?.Close();
                }
                finally
                {
                    // Any channel that was not closed by one of the paths above is aborted, so it
                    // is never left open.
                    if (channel != null && channel.State != CommunicationState.Closed)
                    {
                        channel.Abort();
                    }
                }

                TRACE.Trace("MailChimp data retrieved");

                if (MailChimpList != null && MailChimpList.Success)
                {
                    TRACE.Trace("MailChimp List response valid - Success");

                    TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.ListOfLists response = MailChimpList.Data;

                    if (parameters.ContainsKey("EntityAttributes"))
                    {
                        TRACE.Trace("EntityAttributes exists within config");

                        // Each element must carry an "n" property naming an entity; a missing "n"
                        // throws and ends in the outer catch.
                        var selectedEntitiesAndAttributes = JArray.Parse(parameters["EntityAttributes"]);

                        IEnumerable<string> selectedEntities = selectedEntitiesAndAttributes.Count <= 0 ? new List<string>() : selectedEntitiesAndAttributes.Select(entity => entity["n"].ToString());

                        TRACE.Trace("Entity selected list" + string.Join(";", selectedEntities));

                        List<CRMEntity> lstCrmEntities = new List<CRMEntity>();

                        // Only "account", "contact" and "lead" are recognized, and other names are
                        // ignored; an empty array yields no metadata and no entities, but the
                        // MailChimp lists are still set.
                        if (selectedEntities.Contains("account"))
                        {
                            List<EntityMetaData> AccountEntityMataData = GetEntityMetadata("account", service, TRACE);

                            model.AccountEntityMataData = AccountEntityMataData;

                            // "1", "2" and "4" are the platform object type codes for account,
                            // contact and lead.
                            lstCrmEntities.Add(new CRMEntity { EntityName = "Account", EntityTypeCode = "1" });
                        }

                        if (selectedEntities.Contains("contact"))
                        {
                            List<EntityMetaData> ContactEntityMataData = GetEntityMetadata("contact", service, TRACE);

                            model.ContactEntityMataData = ContactEntityMataData;

                            lstCrmEntities.Add(new CRMEntity { EntityName = "Contact", EntityTypeCode = "2" });
                        }

                        if (selectedEntities.Contains("lead"))
                        {
                            List<EntityMetaData> LeadEntityMataData = GetEntityMetadata("lead", service, TRACE);

                            model.LeadEntityMataData = LeadEntityMataData;

                            lstCrmEntities.Add(new CRMEntity { EntityName = "Lead", EntityTypeCode = "4" });
                        }

                        model.MailChimpListData = response.Lists;
                        model.CRMEntities = lstCrmEntities;
                    }
                    else
                    {
                        // Without EntityAttributes, all three supported entities are loaded.
                        List<EntityMetaData> AccountEntityMataData = GetEntityMetadata("account", service, TRACE);
                        List<EntityMetaData> ContactEntityMataData = GetEntityMetadata("contact", service, TRACE);
                        List<EntityMetaData> LeadEntityMataData = GetEntityMetadata("lead", service, TRACE);

                        var lstCRMEntities = new List<CRMEntity>();
                        lstCRMEntities.Add(new CRMEntity { EntityName = "Account", EntityTypeCode = "1" });
                        lstCRMEntities.Add(new CRMEntity { EntityName = "Contact", EntityTypeCode = "2" });
                        lstCRMEntities.Add(new CRMEntity { EntityName = "Lead", EntityTypeCode = "4" });

                        model.AccountEntityMataData = AccountEntityMataData;
                        model.ContactEntityMataData = ContactEntityMataData;
                        model.LeadEntityMataData = LeadEntityMataData;
                        model.MailChimpListData = response.Lists;
                        model.CRMEntities = lstCRMEntities;
                    }
                }
                else
                {
                    // This branch covers both a failed service call and a null reply.
                    model.HasError = true;

                    if (MailChimpList != null)
                    {
                        TRACE.Trace("MailChimp List response check error");
                        model.ErrorDetail = MailChimpList.Message;
                    }
                    else
                    {
                        TRACE.Trace("MailChimp List response check error else");
                        model.ErrorDetail = "No request";
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is exposed to the caller, while the full exception goes to the
                // trace.
                model.HasError = true;
                model.ErrorDetail = ex.Message;

                TRACE.Trace("Retrieve MailChimp Lists issue " + ex);
            }

            // Metadata lists for entities that were not selected stay null and are serialized as
            // null.
            return Newtonsoft.Json.JsonConvert.SerializeObject(model);
        }

        #endregion Private Methods

        #region Storage

        /// <summary>
        /// Entity entry for the client, pairing a display name with its object type code.
        /// </summary>
        internal class CRMEntity
        {
            public string EntityName { get; set; }

            public string EntityTypeCode { get; set; }
        }

        /// <summary>
        /// Shape of the JSON that Execute returns, holding either the loaded data or HasError with
        /// ErrorDetail.
        /// </summary>
        internal class LoadMergeTagsModel
        {
            public List<EntityMetaData> AccountEntityMataData { get; set; }

            public List<EntityMetaData> ContactEntityMataData { get; set; }

            public List<EntityMetaData> LeadEntityMataData { get; set; }

            public List<TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.List> MailChimpListData { get; set; }

            public List<CRMEntity> CRMEntities { get; set; }

            [System.ComponentModel.DefaultValue(false)]
            public bool HasError { get; set; }

            public string ErrorDetail { get; set; }
        }

        /// <summary>
        /// One attribute row produced by GetEntityMetadata.
        /// </summary>
        internal class EntityMetaData
        {
            public string DisplayName { get; set; }

            public string SchemaName { get; set; }

            public string EntityName { get; set; }

            public string AttributeType { get; set; }
        }

        /// <summary>
        /// Turns the active user's id into an uppercase hex string of the Rijndael ciphertext, with
        /// a fixed password.
        /// </summary>
        private static string GetStorageValue(IOrganizationService organizationService, ITracingService TRACE)
        {
            string userId = CommonMethods.GetActiveUserID(organizationService);
            byte[] stringToEncrypt = System.Text.Encoding.Default.GetBytes(userId);
            string userIdHex = ByteArrayToString(stringToEncrypt);
            // The hex round trip gives back the same bytes that Encoding.Default produced above.
            var stringToBytes = StringToByteArray(userIdHex);
            byte[] stringFinalEncrypted = EncryptData(stringToBytes, "CLIENT_TOKEN_PASSWORD_PLACEHOLDER");
            TRACE.Trace("Generated encrytion - LoadMergeTags");
            // Ciphertext is padded to whole 16-byte blocks, so for example a 36-byte input gives
            // 48 bytes and 96 hex characters.
            return ByteArrayToString(stringFinalEncrypted);
        }

        #endregion Storage
    }
}
