/*
 * Runs a connection test against the remote credential service when the action parameters ask for
 * it, and reports the outcome as JSON. Execute checks the parameter prefix, and TestConnection
 * does the work and writes the result into three private fields. Execute then catches whatever
 * escapes, stores its message, and returns ToJSONString. The fields are the only state, and the
 * public properties expose them for serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Models;
using TelriNia.Xrm.PowerPack.PowerMailChimp.Services;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    [DataContract]
    public class ConfigExtension : POExtension
    {
        /// <summary>
        /// These defaults describe a failed, empty result, so when no test runs, the output carries
        /// Success false with empty text.
        /// </summary>
        private bool _success = false;
        private string _errorMessage = "";
        private string _data = "";
        public ConfigExtension()
        {
        }
        /// <summary>
        /// Each of the three properties returns its field; the setters discard any value, so state
        /// changes only through the private fields.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get { return _success; }
            set { }
        }
        [DataMember]
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { }
        }
        [DataMember]
        public string Data
        {
            get { return _data; }
            set { }
        }

        /// <summary>
        /// Returns the JSON even when TestConnection throws, because both catch blocks turn the
        /// error into ErrorMessage.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                // Only parameters that begin with the Config action's name run the test; a null
                // strParams throws here, and its message ends up in ErrorMessage.
                if (strParams.StartsWith(TelriNia.Xrm.PowerPack.PowerMailChimp.Action.Config.ToString()))
                    TestConnection(pvdr);
            }
            catch (FaultException<OrganizationServiceFault> faultEx)
            {
                _errorMessage = faultEx.Message; //Get generic message
                // The fault's detail message, when present, is appended after the generic one,
                // joined by a marker.
                if (faultEx.Detail != null && !string.IsNullOrWhiteSpace(faultEx.Detail.Message))
                {
                    _errorMessage = _errorMessage + "  //  Exception Detail: " + faultEx.Detail.Message;
                }
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
            }

            return ToJSONString();
        }


        private void TestConnection(IServiceProvider svcProvider)
        {
            var context = (IPluginExecutionContext)svcProvider.GetService(typeof(IPluginExecutionContext));
            var tracer = (ITracingService)svcProvider.GetService(typeof(ITracingService));
            var factory = (IOrganizationServiceFactory)svcProvider.GetService(typeof(IOrganizationServiceFactory));
            // Passing null asks the factory for a service that runs as the system user rather than
            // the calling user.
            var xrmSvc = factory.CreateOrganizationService(null);

            tracer.Trace("Establishing connection with Service Provider.");
            // The WSDL path is appended to the ProviderURL setting; an empty setting leaves only
            // the path.
            var url = CommonMethods.GetMailChimpURL(xrmSvc) + "/DataService.svc?wsdl=wsdl0";
            var result = new Result<string>();

            //RUN BODY LOGIC
            ICredentialService dataService = null;
            ICommunicationObject webSvcProxy = null;
            try
            {
                var credentialFactory = ServiceHelper.GetChannelFactory<ICredentialService>(url);
                dataService = credentialFactory.CreateChannel();
                webSvcProxy = (ICommunicationObject)dataService;

                var orgInfo = new OrgInfo()
                {
                    OrgId = context.OrganizationId,
                    OrgName = context.OrganizationName
                };
                // The organisation's id and name from the plugin context identify this CRM
                // instance to the service.
                result = dataService.TestCrmUsernameAndPassword(orgInfo);
                webSvcProxy.Close();
                tracer.Trace("Execution completed; Closing connection");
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
                result.Success = false;
                var msg = string.Empty;
                // A reply mentioning an internal server error is reported with the timeout
                // wording; any other error keeps its full ToString text, stack trace included.
                if (ex.ToString().ToLower().Contains("internal server error"))
                {
                    msg = "Service timed out. The task may or may not have been completed: ";
                }
                else
                {
                    msg = ex.ToString();
                }
                result.Message = "Invalid connection. Check SyncConfig credentials: " + msg;
                if (webSvcProxy != null)
                    webSvcProxy.Close();
            }
            finally
            {
                if (webSvcProxy != null && webSvcProxy.State != CommunicationState.Closed)
                {
                    webSvcProxy.Abort();
                }
            }

            // On success the service's Data is kept for the JSON; on failure only the message is
            // kept, and Success stays false.
            if (result.Success)
            {
                _success = true;
                _data = result.Data;
            }
            else
            {
                _errorMessage = result.Message;
            }
        }

    }


}
