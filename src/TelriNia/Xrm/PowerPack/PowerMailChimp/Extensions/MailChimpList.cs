/*
 * Fetches one page of MailChimp audience lists from a remote service, filters them by the calling
 * user's saved preferences and returns the result to the plugin caller as a JSON string. Execute
 * parses the pipe-delimited parameters and builds a token from the organization identity plus an
 * encrypted organization id. It then calls the service over a WCF channel and narrows the returned
 * lists through GetAllowedListFromPreferences. Finally it serializes them into a fixed "Fields"
 * array. Any exception that escapes is turned into the same envelope shape by
 * TransformExceptionData, so callers always get JSON rather than a thrown fault.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Org.BouncyCastle.Crypto;

using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Xrm.Sdk.Client;
using Newtonsoft.Json.Linq;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    /// <summary>
    /// Plugin-side extension whose Execute returns JSON text; success and failure are both reported
    /// inside the payload through the ExceptionString entry.
    /// </summary>
    public class MailChimpList : POExtension
    {
        /// <summary>
        /// Fixed 17-byte salt for the key derivation in EncryptString; because neither it nor the
        /// password changes, the same organization id always encrypts to the same hex string.
        /// </summary>
        private static readonly byte[] Salt = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11 };
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            string result = string.Empty;
            string exceptionString = string.Empty;
            List<TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.List> listOfLists = new List<TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.List>();
            try
            {
                var pluginExeCtx = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                tracingService.Trace($"MailChimp List start");
                // Parameters arrive as "Key=Value" pairs joined by '|', e.g.
                // "PageNo=2|PageSize=10" gives {PageNo:"2", PageSize:"10"}; a pair without '=' or
                // a repeated key throws here and ends in the outer catch.
                var dicParams = strParams.Split('|').Select(pair => pair.Split('=')).ToDictionary(group => group[0], group => group[1]);
                OrgToken orgToken = new OrgToken(pluginExeCtx.OrganizationId, pluginExeCtx.OrganizationName);
                // The encrypted id is sent after "::" in the token string passed to the service,
                // alongside the organization token.
                var strHashedOrgId = GetUniqueOrganizationId(service);
                tracingService.Trace($"action parameter defined");

                TelriNia.Xrm.PowerPack.PowerMailChimp.Models.Result<MailChimpAPIV3.Lists.ListOfLists> mailChimpListsResult = new TelriNia.Xrm.PowerPack.PowerMailChimp.Models.Result<MailChimpAPIV3.Lists.ListOfLists>();
                ICommunicationObject channel = null;
                IPMCService proxy = null;
                // Defaults are page 0 with 25 items, but a present value that fails int.TryParse
                // sets the variable to 0, not back to the default.
                int pageNo = 0, pageSize = 25;
                if (dicParams != null && dicParams.ContainsKey("PageNo")) int.TryParse(Convert.ToString(dicParams["PageNo"]), out pageNo);
                if (dicParams != null && dicParams.ContainsKey("PageSize")) int.TryParse(Convert.ToString(dicParams["PageSize"]), out pageSize);
                try
                {
                    ChannelFactory<IPMCService> factory = CommonMethods.GetChannelFactory(CommonMethods.GetMailChimpURL(service));
                    tracingService.Trace($"Create session channel");
                    proxy = factory.CreateChannel();
                    channel = (ICommunicationObject)proxy;
                    // Close is only reached after a successful call; each failure path below
                    // handles the channel itself.
                    mailChimpListsResult = proxy.RetrieveMailChimpListsPagedResult(orgToken.ToTokenString() + "::" + strHashedOrgId, pageNo, pageSize);
                    channel.Close();
                }
                catch (CommunicationException ex)
                {
                    // A faulted channel cannot be closed gracefully, so it is aborted; the wrapped
                    // exception is then caught by the outer handler and its message becomes the
                    // ExceptionString.
                    channel?.Abort();
                    throw new InvalidPluginExecutionException("CommunicationException : ", ex);
                }
                catch (TimeoutException ex)
                {
                    channel?.Close();
                    throw new InvalidPluginExecutionException("The response was not received within the timeout. If the problem persists, contact your system administrator.", ex);
                }
                catch (Exception ex)
                {

                    // Other errors are not rethrown: the result is marked failed and its message
                    // flows into ExceptionString through the normal JSON path below.
                    mailChimpListsResult.Success = false;
                    string message = string.Empty;
                    // An error text containing "value cannot be empty" is reported to the user
                    // with the timeout wording instead of the raw exception.
                    if (ex.ToString().ToLower().Contains("value cannot be empty"))
                    {
                        message = "The response was not received within the timeout. If the problem persists, contact your system administrator.";
                    }
                    else
                    {
                        message = ex.ToString();
                    }
                    mailChimpListsResult.Message = $"An error has occurred while trying to process this request Error : {message}";
                    channel?.Close();
                }
                finally
                {
                    // Runs after every path; any channel still not Closed (for example when Close
                    // itself failed) is aborted so it is not left open.
                    if (channel != null && channel.State != CommunicationState.Closed)
                    {
                        channel.Abort();
                    }
                }


                tracingService.Trace($"value retrieved from MC");

                if (mailChimpListsResult.Success)
                {
                    tracingService.Trace($"list retrieved from MC");
                    MailChimpAPIV3.Lists.ListOfLists arrayList = mailChimpListsResult.Data;
                    // Distinguishes an account with no lists at all from one whose lists were all
                    // removed by the user's preference filter, each with its own message.
                    if (arrayList != null && arrayList.Lists.Count > 0)
                    {
                        ListOfLists filteredListOfLists = GetAllowedListFromPreferences(arrayList, serviceProvider, service, tracingService);
                        if (filteredListOfLists != null && filteredListOfLists.Lists != null && filteredListOfLists.Lists.Count > 0)
                        {

                            foreach (MailChimpAPIV3.Lists.List item in filteredListOfLists.Lists)
                            {
                                // Only Id, Name and CreatedOn are copied; other list properties
                                // from the service are not carried into the output.
                                listOfLists.Add(new MailChimpAPIV3.Lists.List
                                {
                                    Id = item.Id,
                                    Name = item.Name,
                                    CreatedOn = item.CreatedOn
                                });
                            }
                            tracingService.Trace($"list returned from plugin");
                        }
                        else
                        {
                            exceptionString = $"No MailChimp lists available!";
                        }
                    }
                    else
                    {
                        exceptionString = $"There are no lists defined in your MailChimp account!";
                    }
                }
                else
                {
                    exceptionString = mailChimpListsResult.Message;
                }
                // Output shape:
                // {"Fields":[{"ListOfMailChimpLists":[{Id,Name,CreatedOn}...]},{"TotalItems":n},{"ExceptionString":"..."}]};
                // the list array is empty whenever exceptionString was set.
                using (StringWriter stringWriter = new StringWriter())
                {

                    using (JsonTextWriter writer = new JsonTextWriter(stringWriter))
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("Fields");
                        //add fields
                        writer.WriteStartArray();
                        writer.WriteStartObject();

                        writer.WritePropertyName("ListOfMailChimpLists");

                        writer.WriteStartArray();

                        foreach (MailChimpAPIV3.Lists.List mailChimpList in listOfLists)
                        {
                            writer.WriteStartObject();
                            writer.WritePropertyName("Id");
                            writer.WriteValue(mailChimpList.Id);
                            writer.WritePropertyName("Name");
                            writer.WriteValue(mailChimpList.Name);
                            writer.WritePropertyName("CreatedOn");
                            // CreatedOn is reduced to its date part and formatted with the current
                            // culture's short date pattern.
                            writer.WriteValue(Convert.ToDateTime(mailChimpList.CreatedOn).Date.ToShortDateString());
                            writer.WriteEndObject();
                        }
                        writer.WriteEndArray();
                        writer.WriteEndObject();

                        writer.WriteStartObject();
                        writer.WritePropertyName("TotalItems");
                        // This is the total reported by the service for the whole account, not the
                        // filtered count on this page; 0 when the call failed.
                        writer.WriteValue(mailChimpListsResult.Data?.TotalItems ?? 0);
                        writer.WriteEndObject();

                        writer.WriteStartObject();
                        writer.WritePropertyName("ExceptionString");
                        writer.WriteValue(exceptionString);
                        writer.WriteEndObject();
                        writer.WriteEndArray();
                        writer.WriteEndObject();

                    }
                    result = stringWriter.ToString();
                }
            }
            catch (Exception ex)
            {
                // Catches parameter-parsing failures and the InvalidPluginExecutionExceptions
                // rethrown above, returning their message inside the error envelope.
                result = TransformExceptionData(ex.Message);
            }

            return result;
        }
        /// <summary>
        /// Restricts the service's lists to those whose names match any entry in the current user's
        /// of_mailchimpgrouplists field; if the field is empty or whitespace the original lists are
        /// returned unchanged.
        /// </summary>
        private MailChimpAPIV3.Lists.ListOfLists GetAllowedListFromPreferences(MailChimpAPIV3.Lists.ListOfLists originalListOfLists, IServiceProvider serviceProvider, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace($"acquiring list from preferences");
            TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.ListOfLists lists = new MailChimpAPIV3.Lists.ListOfLists();

            var pluginExeCtx = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            Entity currentUser = service.Retrieve("systemuser", pluginExeCtx.UserId, new ColumnSet(new string[] { "of_mailchimpgrouplists" }));
            string groupListStringFiltered = currentUser.GetAttributeValue<string>("of_mailchimpgrouplists");
            if (string.IsNullOrWhiteSpace(groupListStringFiltered)) return originalListOfLists;

            // Entries are separated by URL-encoded line feed or carriage return sequences; empty
            // pieces between a CR/LF pair are dropped.
            string[] groupListFiltered = groupListStringFiltered.Split(new string[] { "%0A", "%0D" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string name in groupListFiltered)
            {
                // An entry tagged "ifmatch" has the tag stripped and is then matched the same way
                // as a plain entry: trimmed, case-insensitive substring of the list name.
                if (name.Contains("ifmatch"))
                {
                    string temp = name.Replace("ifmatch", "");
                    // While nothing has matched yet, the match set is replaced; afterwards new
                    // matches are appended. E.g. entries "news" and "promo" over lists
                    // "Newsletter","Promo 2024","Staff" yield Newsletter then Promo 2024.
                    if (lists.Lists == null || lists.Lists.Count == 0) lists.Lists = originalListOfLists.Lists.Where(list => list.Name.ToLower().Trim().Contains(temp.ToLower().Trim())).ToList();
                    else
                    {
                        List<TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.List> result = originalListOfLists.Lists.Where(list => list.Name.ToLower().Trim().Contains(temp.ToLower().Trim())).ToList();
                        foreach (TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.List item in result)
                        {
                            lists.Lists.Add(item);
                        }
                    }
                    continue;
                }
                // Plain entries use the same replace-or-append rule as the "ifmatch" branch above.
                if (lists.Lists == null || lists.Lists.Count == 0) lists.Lists = originalListOfLists.Lists.Where(list => list.Name.Trim().ToLower().Contains(name.Trim().ToLower())).ToList();
                else
                {
                    List<TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.List> result = originalListOfLists.Lists.Where(list => list.Name.Trim().ToLower().Contains(name.Trim().ToLower())).ToList();
                    foreach (TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists.List item in result)
                    {
                        lists.Lists.Add(item);
                    }
                }

            }

            // One list can match several entries and be added more than once; Distinct collapses
            // these repeats, which are the same objects taken from originalListOfLists.
            lists.Lists = lists.Lists.Distinct().ToList();
            tracingService.Trace($"acquiring list from preferences");
            return lists;
        }
        /// <summary>
        /// Builds the error envelope returned when Execute fails outright: an empty
        /// "ListOfContactInLists" array, a "TotalItems" entry and the given message as
        /// ExceptionString.
        /// </summary>
        private string TransformExceptionData(string exception)
        {

            string result = string.Empty;

            using (StringWriter stringWriter = new StringWriter())
            {

                using (JsonTextWriter writer = new JsonTextWriter(stringWriter))
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("Fields");

                    writer.WriteStartArray();
                    writer.WriteStartObject();
                    writer.WritePropertyName("ListOfContactInLists");
                    writer.WriteStartArray();
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    writer.WriteStartObject();
                    writer.WritePropertyName("TotalItems");
                    writer.WriteEndObject();
                    writer.WriteStartObject();
                    writer.WritePropertyName("ExceptionString");
                    writer.WriteValue(exception);
                    writer.WriteEndObject();
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    // Returning inside the using blocks still disposes both writers; the string is
                    // read before disposal.
                    return stringWriter.ToString();
                }

            }

        }

        /// <summary>
        /// Uppercase hex with no separators, two characters per byte, e.g. {0x0A, 0xFF} becomes
        /// "0AFF".
        /// </summary>
        private static string ByteToString(byte[] buff)
        {
            string sbinary = BitConverter.ToString(buff); //00-01-23-45-67-89-AB-CD-EF
            return sbinary.Replace("-", ""); // 0123456789ABCDEF
        }

        /// <summary>
        /// Inverse of ByteToString: each two hex characters become one byte, e.g. "0AFF" gives
        /// {0x0A, 0xFF}; an odd-length string throws on the final Substring.
        /// </summary>
        private static byte[] StringToByteArray(string hex)
        {
            int length = hex.Length;
            byte[] bytes = new byte[length / 2];
            for (int i = 0; i < length; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Rfc2898DeriveBytes (PBKDF2) derives a 32-byte key and then the next 16 bytes as IV from
        /// one stream, so both depend only on password and salt. Rijndael.Create defaults to a
        /// 128-bit block, CBC and PKCS7 padding, so output is rounded up to a multiple of 16 bytes,
        /// e.g. 36 input bytes give 48.
        /// </summary>
        private static byte[] EncryptString(byte[] clearBytes, string Password)
        {
            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(Password, Salt);
            alg.Key = pdb.GetBytes(32);
            alg.IV = pdb.GetBytes(16);
            CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearBytes, 0, clearBytes.Length);
            // Closing the CryptoStream flushes the final padded block into the MemoryStream;
            // reading ms before this would miss it.
            cs.Close();
            return ms.ToArray();
        }


        /// <summary>
        /// Turns the organization id into a hex string of its encrypted bytes for use in the
        /// service token.
        /// </summary>
        private static string GetUniqueOrganizationId(IOrganizationService organizationService)
        {
            string ascii = CommonMethods.GetOrganizationId(organizationService);

            //get bytes
            byte[] bytes = Encoding.Default.GetBytes(ascii);

            // convert to string
            string bString = ByteToString(bytes);
            // The hex round trip returns exactly the bytes produced by Encoding.Default above, so
            // encryption runs over the id's encoded bytes.
            byte[] idBytes = StringToByteArray(bString);
            byte[] cipherBytes = EncryptString(idBytes, "ENCRYPTION_PASSWORD_PLACEHOLDER");

            // The ciphertext is hex-encoded for the token, doubling its length, e.g. 48 bytes
            // become 96 characters.
            return ByteToString(cipherBytes);
        }

    }
}
