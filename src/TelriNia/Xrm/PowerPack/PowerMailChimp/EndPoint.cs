/*
 * Resolves a remote service's base address from the first po_harmonyapi record in the organization
 * and builds WCF channel factories against it. GetHostUrl delegates to GetHostUrlFromEntity and
 * stores the result in the static host field. CreateChannelFactory expects a base URL that ends in
 * a slash, which GetHostUrlFromEntity guarantees, and appends the service path to it.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    internal class EndPoint
    {
        /// <summary>
        /// Overwritten on every GetHostUrl call, including with null when no configuration record
        /// exists.
        /// </summary>
        private static volatile string host;
        private static object syncRoot = new Object();
        public static string GetHostUrl(IOrganizationService service)
        {
            host = GetHostUrlFromEntity(service);
            return host;
        }
        /// <summary>
        /// Returns null when the query finds no records and throws when the first record's endpoint
        /// is blank; only the first record is read, even if there are several.
        /// </summary>
        public static string GetHostUrlFromEntity(IOrganizationService service)
        {
            string result = null;
            string sFetch = $@"<fetch version='1.0' mapping='logical' distinct='true'>
                              <entity name='po_harmonyapi'>
                                <attribute name='po_harmonyapi_endpoint' />  
                              </entity>
                            </fetch>";
            EntityCollection multi = service.RetrieveMultiple(new FetchExpression(sFetch));
            if (multi != null && multi.Entities.Count > 0)
            {
                string hostName = multi.Entities[0].GetAttributeValue<string>("po_harmonyapi_endpoint");
                if (string.IsNullOrWhiteSpace(hostName))
                {
                    throw new InvalidPluginExecutionException($"Harmony Config List is missing some required values");
                }
                // The trailing slash lets callers append relative paths directly: "abc" becomes
                // "abc/", and CreateChannelFactory then yields
                // "abc/Services/HarmonyInterchange.svc".
                if (!hostName.EndsWith("/")) hostName = hostName + "/";
                result = hostName;
            }
            return result;
        }

        public static ChannelFactory<TEndPoint> CreateChannelFactory<TEndPoint>(string host)
        {
            // Requires an HTTPS address. Message and buffer limits are raised to int.MaxValue, and
            // keep-alive is off, so each call opens a new connection.
            HttpsTransportBindingElement transport = new HttpsTransportBindingElement()
            {
                MaxBufferPoolSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                KeepAliveEnabled = false
            };
            // A send that takes longer than 30 seconds fails with a TimeoutException.
            CustomBinding binding = new CustomBinding(transport)
            {
                SendTimeout = TimeSpan.FromSeconds(30)
            };
            host = host + @"Services/HarmonyInterchange.svc";
            return new ChannelFactory<TEndPoint>(binding, new EndpointAddress(host));
        }


    }
}
