/*
 * Reads PowerMailChimp settings from the sc_powermailchimp_config entity and wraps calls to a
 * remote WCF service. The entity's rows are name/value pairs in sc_name and sc_value, and the
 * service's base address is the ProviderURL row. Most readers report a missing setting by
 * returning an error text, with an empty string meaning success, and hand values back through out
 * parameters. GetMailChimpURL and GetSessionToken instead return the value and throw on failure.
 * TestConnection chains GetMailChimpURL and GetChannelFactory to open a channel, call the service,
 * and then close or abort it. Two helpers turn data-contract objects to and from JSON text.
 */
using Microsoft.Crm.Sdk.Messages;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.IO;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    /// <summary>
    /// Holds only static members; the public constructor creates an instance with no state.
    /// </summary>
    public class CommonMethods
    {
        public CommonMethods() { }

        /// <summary>
        /// Gives the config entity's logical name, its name and value fields, and the row name
        /// ProviderName as one object, matching the names the queries below write out directly.
        /// </summary>
        internal static ConfigEntityInfo GetPMConfigEntityInfo()
        {
            return new ConfigEntityInfo
            {
                EntityName = "sc_powermailchimp_config",
                NameField = "sc_name",
                ValueField = "sc_value",
                NameFieldValue = "ProviderName"
            };
        }

        internal static ChannelFactory<IPMCService> GetChannelFactory(string url)
        {
            url += "/PMCCRMService.svc/userSoap";

            // HTTPS-only transport with buffer and message limits at Int32.MaxValue, so large
            // replies are not refused for size; keep-alive is off, so each request opens its own
            // connection.
            var e = new HttpsTransportBindingElement
            {
                MaxBufferPoolSize = Int32.MaxValue,
                MaxReceivedMessageSize = Int32.MaxValue,
                MaxBufferSize = Int32.MaxValue,
                KeepAliveEnabled = false
            };

            // Sends that take longer than 30 seconds fail with a TimeoutException, which
            // TestConnection catches separately.
            CustomBinding pmcBindingS = new CustomBinding(e)
            {
                SendTimeout = TimeSpan.FromSeconds(30)
            };

            // A new factory is built on every call; the caller creates the channel and must close
            // or abort it.
            return new ChannelFactory<IPMCService>(pmcBindingS, new EndpointAddress(url));
        }

        /// <summary>
        /// Returns an error text when the config entity has no rows and an empty string otherwise,
        /// even when some of the three settings are absent, so the caller has to check the out
        /// values too.
        /// </summary>
        internal static string GetAPIInfo(out string userName, out int id, out string apiKey, IOrganizationService crmSvc)
        {
            // These defaults stay in place for any setting that is not found: empty user name and
            // key, id 0.
            userName = string.Empty;
            apiKey = string.Empty;
            id = 0;

            var query = new QueryExpression
            {
                EntityName = "sc_powermailchimp_config"
            };
            query.ColumnSet.AddColumns(new string[] { "sc_name", "sc_value" });


            var entityCollection = crmSvc.RetrieveMultiple(query);
            if (entityCollection == null || entityCollection.Entities.Count.Equals(0))
                return "Configuration entity appears to be empty. Cannot process request.";


            // Names are compared lower-cased, so MailChimpUserName and mailchimpusername both
            // match; when two rows share a name, the later one in the result wins.
            foreach (var entity in entityCollection.Entities)
            {
                if (entity.GetAttributeValue<string>("sc_name").ToLower() == "mailchimpusername")
                {
                    userName = entity.GetAttributeValue<string>("sc_value");
                }
                if (entity.GetAttributeValue<string>("sc_name").ToLower() == "mailchimppassword")
                {
                    apiKey = entity.GetAttributeValue<string>("sc_value");
                }
                if (entity.GetAttributeValue<string>("sc_name").ToLower() == "mailchimpprovider")
                {
                    string strId = entity.GetAttributeValue<string>("sc_value");
                    // A non-numeric provider value yields 0, the same as a missing row, so 0 alone
                    // does not tell the two cases apart.
                    if (!int.TryParse(strId, out id))
                        id = 0;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Same whole-table read as GetAPIInfo but keeps only the MailChimpProvider row; an empty
        /// table gives the error text with id 0.
        /// </summary>
        internal static string GetMailChimpProvider(IOrganizationService crmSvc, out int id)
        {
            id = 0;
            var query = new QueryExpression
            {
                EntityName = "sc_powermailchimp_config"
            };
            query.ColumnSet.AddColumns(new string[] { "sc_name", "sc_value" });

            var entityCollection = crmSvc.RetrieveMultiple(query);
            if (entityCollection == null || entityCollection.Entities.Count.Equals(0))
                return "Configuration entity appears to be empty. Cannot process request.";


            foreach (var entity in entityCollection.Entities)
            {
                if (entity.GetAttributeValue<string>("sc_name").ToLower() == "mailchimpprovider")
                {
                    string strId = entity.GetAttributeValue<string>("sc_value");
                    if (!int.TryParse(strId, out id))
                        id = 0;
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// Returns the sc_value of the first ProviderURL row, or an empty string when there is no
        /// such row or its value is null; any failure in the query is rethrown as
        /// InvalidPluginExecutionException carrying the original message.
        /// </summary>
        internal static string GetMailChimpURL(IOrganizationService XrmSvc)
        {

            DataCollection<Entity> entityCol = null;
            string url = string.Empty;
            try
            {
                // count='1' limits the result to one row, so any further ProviderURL rows are not
                // read.
                String fetchXmlString = "<fetch  count='1'><entity name='sc_powermailchimp_config'><attribute name='sc_value' /><filter><condition attribute='sc_name' operator='eq' value='ProviderURL' /></filter></entity></fetch>";
                entityCol = XrmSvc.RetrieveMultiple(new FetchExpression(fetchXmlString)).Entities;
                if (entityCol != null && entityCol.Count > 0)
                {
                    url = entityCol[0].Contains("sc_value") && entityCol[0].Attributes["sc_value"] != null ? entityCol[0].Attributes["sc_value"].ToString() : string.Empty;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("An error has occurred when trying to get config entity Value. Message: " + ex.Message);
            }
            return url;
        }

        /// <summary>
        /// The minutes that a blast waits for a list's current sync before it is synced again (the
        /// WaitForTaskMinutes setting); returns an error text, or an empty string when the setting is there.
        /// </summary>
        internal static string GetWaitForTaskMinutes(IOrganizationService XrmSvc, out int minutes)
        {
            return GetMinutesSetting(XrmSvc, "WaitForTaskMinutes", out minutes);
        }

        /// <summary>
        /// The minutes that must pass between two full syncs of a marketing list (the FullSyncInterval
        /// setting); returns an error text, or an empty string when the setting is there.
        /// </summary>
        internal static string GetFullSyncInterval(IOrganizationService XrmSvc, out int minutes)
        {
            return GetMinutesSetting(XrmSvc, "FullSyncInterval", out minutes);
        }

        /// <summary>
        /// Reads the first row whose sc_name equals the given name; success needs both a row and an
        /// sc_value that parses as an int. For example, "15" gives minutes 15 and an empty string,
        /// while "abc" or no row gives minutes 0 and the error text naming the setting.
        /// </summary>
        private static string GetMinutesSetting(IOrganizationService XrmSvc, string name, out int minutes)
        {
            var query = new QueryByAttribute("sc_powermailchimp_config") { ColumnSet = new ColumnSet("sc_value") };
            query.AddAttributeValue("sc_name", name);
            // No ordering is set, so with duplicate rows the first one is whichever the server
            // returns first.
            var rows = XrmSvc.RetrieveMultiple(query).Entities;
            if (rows.Count > 0 && int.TryParse(rows[0].GetAttributeValue<string>("sc_value"), out minutes))
                return string.Empty;
            minutes = 0;
            return "The " + name + " setting (minutes) is missing from the PowerMailChimp configuration.";
        }

        /// <summary>
        /// The id of the CRM organisation that the service works in, as text.
        /// </summary>
        internal static string GetOrganizationId(IOrganizationService XrmSvc)
        {
            // Each of these two methods sends its own WhoAmI request, so reading both ids costs
            // two round trips.
            return ((WhoAmIResponse)XrmSvc.Execute(new WhoAmIRequest())).OrganizationId.ToString();
        }

        /// <summary>
        /// The id of the user that the service runs as, as text.
        /// </summary>
        internal static string GetActiveUserID(IOrganizationService XrmSvc)
        {
            return ((WhoAmIResponse)XrmSvc.Execute(new WhoAmIRequest())).UserId.ToString();
        }

        /// <summary>
        /// Returns the SessionToken row's value, or an empty string when the row or its value is
        /// missing; only a failed query raises the exception, and it carries the expired-token
        /// message whatever the cause.
        /// </summary>
        internal static string GetSessionToken(IOrganizationService XrmSvc)
        {
            DataCollection<Entity> entityCol = null;
            string encodedSessionToken = string.Empty;
            try
            {
                string fetchXmlString = @"<fetch  count='1'>
              <entity name='sc_powermailchimp_config'>
                <attribute name='sc_value' />
                <filter>
                  <condition attribute='sc_name' operator='eq' value='SessionToken' />
                </filter>
              </entity>
            </fetch>";
                entityCol = XrmSvc.RetrieveMultiple(new FetchExpression(fetchXmlString)).Entities;
                if (entityCol != null && entityCol.Count > 0)
                {
                    encodedSessionToken = entityCol[0].Contains("sc_value") && entityCol[0].Attributes["sc_value"] != null ? entityCol[0].Attributes["sc_value"].ToString() : string.Empty;
                }
            }
            catch (Exception)
            {
                // The original exception is not passed on, so its message and type do not reach
                // the caller.
                throw new InvalidMessageContractException("SessionToken has expired or is out of sync. Please go to PowerMailChimp Admin Console or use the Login action with a valid username/password to get a new session token.");
            }
            return encodedSessionToken;
        }

        /// <summary>
        /// Returns the sc_powermailchimpsegmentid values of sc_mailchimpsegment rows that have no
        /// sc_segmentid and are linked to an sc_syncedsegment row whose sc_mailchimpsegment is one
        /// of the given ids.
        /// </summary>
        internal static List<Guid> GetSegmentGuidsFromCrm(List<Guid> segmentIds, IOrganizationService XrmSvc)
        {
            var query = new QueryExpression("sc_mailchimpsegment");
            query.ColumnSet.AddColumns(new string[] { "sc_name", "sc_segmentid", "sc_powermailchimpsegmentid" });
            // The link joins each segment's sc_powermailchimpsegmentid to
            // sc_syncedsegment.sc_mailchimpsegment as an inner join, and its criteria filter the
            // linked rows, so a segment with no matching synced row drops out.
            var link = new LinkEntity();
            link.LinkFromEntityName = "sc_mailchimpsegment";
            link.LinkFromAttributeName = "sc_powermailchimpsegmentid";
            link.LinkToEntityName = "sc_syncedsegment";
            link.LinkToAttributeName = "sc_mailchimpsegment";

            var segmentCondition = new ConditionExpression();
            segmentCondition.Operator = ConditionOperator.In;
            segmentCondition.AttributeName = "sc_mailchimpsegment";
            foreach (var g in segmentIds)
                segmentCondition.Values.Add(g);

            var qCondition = new ConditionExpression();
            qCondition.Operator = ConditionOperator.Null;
            qCondition.AttributeName = "sc_segmentid";

            var qFilter = new FilterExpression();
            qFilter.FilterOperator = LogicalOperator.And;
            qFilter.Conditions.Add(segmentCondition);
            link.LinkCriteria = qFilter;

            query.LinkEntities.Add(link);

            // An Or filter holding a single condition acts as that condition alone: sc_segmentid
            // must be null.
            var filter = new FilterExpression();
            filter.FilterOperator = LogicalOperator.Or;
            filter.Conditions.Add(qCondition);
            query.Criteria = filter;

            var col = XrmSvc.RetrieveMultiple(query);
            // No matches give an empty list rather than null.
            if (col == null || col.Entities.Count == 0)
                return new List<Guid>();

            var ids = new List<Guid>();
            foreach (var e in col.Entities)
            {
                var gId = Guid.Empty;
                if (e.Attributes.ContainsKey("sc_powermailchimpsegmentid") && e["sc_powermailchimpsegmentid"] != null)
                {
                    // The attribute is read as an EntityReference; only non-empty ids are
                    // collected, so a segment whose value is missing or empty is skipped.
                    var eref = (EntityReference)e["sc_powermailchimpsegmentid"];
                    gId = eref.Id;
                    if (gId != Guid.Empty)
                        ids.Add(gId);
                }
            }
            return ids;
        }

        /// <summary>
        /// Returns the service's result on success. Communication and timeout errors are rethrown
        /// as InvalidPluginExecutionException, while any other error becomes a failed result whose
        /// Message holds the exception text.
        /// </summary>
        internal static Models.Result<string> TestConnection(string userToken, IOrganizationService XrmSvc)
        {
            var retVal = new Models.Result<string>
            {
                Success = false
            };

            IPMCService service = null;
            ICommunicationObject webSvcProxy = null;
            try
            {
                var url = GetMailChimpURL(XrmSvc);
                var factory = GetChannelFactory(url);
                service = factory.CreateChannel();
                webSvcProxy = (ICommunicationObject)service;

                retVal = service.CheckCRMConnection(userToken);
                // Close runs here only on the success path; the finally block aborts whenever the
                // channel did not reach Closed.
                webSvcProxy.Close();
            }
            catch (CommunicationException commEx)
            {
                // webSvcProxy is null when channel setup failed before it was set.
                webSvcProxy?.Abort();
                throw new InvalidPluginExecutionException("A communication exception has occurred: ", commEx);
            }
            catch (TimeoutException timeoutEx)
            {
                // A timed-out channel may be faulted, where Close would throw.
                webSvcProxy?.Abort();
                throw new InvalidPluginExecutionException("Service timed out. The task may or may not have been completed: ", timeoutEx);
            }
            catch (Exception ex)
            {
                retVal = new Models.Result<string>()
                {
                    Success = false,
                    Message = "Invalid connection. Or check the URL and ensure the request format is correct: " + ex.Message
                };
                if (webSvcProxy != null)
                    webSvcProxy.Close();
            }
            finally
            {
                // Runs after every branch: a channel that is still open or faulted, for instance
                // because Close itself failed, is aborted so it does not keep holding its
                // connection.
                if (webSvcProxy != null && webSvcProxy.State != CommunicationState.Closed)
                {
                    webSvcProxy.Abort();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Writes the object through DataContractJsonSerializer into memory and reads it back as
        /// text; the serializer writes UTF-8, and StreamReader reads UTF-8 by default.
        /// </summary>
        internal static string SerializeJSON<T>(T requestType)
        {
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                ser.WriteObject(ms, requestType);
                // Rewinds before reading; without it, ReadToEnd would start at the end and return
                // an empty string.
                ms.Position = 0;
                var sr = new StreamReader(ms);
                return sr.ReadToEnd();
            }
        }

        internal static T DeserializeJSON<T>(string jsonString)
        {
            // The string is turned into UTF-16 bytes for the stream; malformed JSON makes
            // ReadObject throw a SerializationException.
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                return (T)ser.ReadObject(stream);
            }
        }
    }
}
