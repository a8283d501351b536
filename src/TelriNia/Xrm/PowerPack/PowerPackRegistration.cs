/*
 * Requests a fresh license key from a remote registration service. The constructor fixes a
 * transport-secured SOAP binding and endpoint. CheckIn counts enabled interactive users and builds
 * a '|'-separated token of the current time, power pack code, organization id, name and user
 * count. It encrypts the token with raw RSA under a fixed public key, base-64 encodes it and
 * returns the service's reply unchanged for PowerPackLoader to decode.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using TelriNia.Xrm.PowerPack.Service;
using System;
using System.Collections.Generic;
using System.Text;

namespace TelriNia.Xrm.PowerPack
{
    public class PowerPackRegistration
    {
        private IPluginExecutionContext pluginContext;
        private IOrganizationService service;
        private Registration2Client powerPackService;
        private string powerPackCode;

        private PowerPackRegistration() { }
        public PowerPackRegistration(string powerPackCode,
            IPluginExecutionContext pluginContext,
            IOrganizationService service)
        {
            // A blank code is rejected before any client is built.
            if (string.IsNullOrWhiteSpace(powerPackCode)) { throw new Exception("Power pack code is blank"); }
            System.ServiceModel.BasicHttpBinding b = new System.ServiceModel.BasicHttpBinding(System.ServiceModel.BasicHttpSecurityMode.Transport);
            // Both quotas are raised to int.MaxValue so large replies are not refused by WCF's
            // default limits; a call still fails after two minutes.
            b.MaxReceivedMessageSize = int.MaxValue;
            b.MaxBufferPoolSize = int.MaxValue;
            b.SendTimeout = TimeSpan.FromMinutes(2);
            this.powerPackService = new Registration2Client(b,
                new System.ServiceModel.EndpointAddress(@"https://registration.vendor.example/registration2.svc"));
            this.powerPackCode = powerPackCode;
            this.pluginContext = pluginContext;
            this.service = service;
        }

        public string CheckIn()
        {
            int count = GetCurrentUsers(service);
            string sendData = GetEncryptedText(powerPackCode, pluginContext.OrganizationId, pluginContext.OrganizationName, count);
            // The reply is passed back as is; PowerPackLoader.LoadKey decodes and validates it.
            string licenseKey = powerPackService.Retrieve(sendData);

            return licenseKey;
        }

        /// <summary>
        /// Returns the number of users that are not disabled and whose access mode is not 3.
        /// </summary>
        private int GetCurrentUsers(IOrganizationService service)
        {
            QueryExpression qexpress = new QueryExpression("systemuser");
            qexpress.ColumnSet.AddColumn("systemuserid");
            qexpress.Criteria = new FilterExpression(LogicalOperator.And);
            qexpress.Criteria.AddCondition(new ConditionExpression("isdisabled", ConditionOperator.Equal, false));
            qexpress.Criteria.AddCondition(new ConditionExpression("accessmode", ConditionOperator.NotEqual, 3)); // Non Interactive 

            qexpress.PageInfo = new PagingInfo();
            // A page size of one with ReturnTotalRecordCount brings back a single row but still
            // reports how many users match in total.
            qexpress.PageInfo.Count = 1;
            qexpress.PageInfo.PageNumber = 1;
            qexpress.PageInfo.ReturnTotalRecordCount = true;

            EntityCollection collResults = service.RetrieveMultiple(qexpress);

            int count = (int)collResults.TotalRecordCount;
            return count;
        }

        private string GetEncryptedText(string powerPackCode, Guid orgId, string orgName, int userCount)
        {
            // Five fields in a fixed order, e.g. a ToBinary timestamp, then code, GUID,
            // organization name and a user count of 12, giving "ticks|code|guid|name|12".
            string org = DateTime.Now.ToBinary() + "|" +
                powerPackCode + "|" +
                orgId.ToString() + "|" +
                orgName + "|" +
                userCount.ToString();

            var pubParams = new RsaKeyParameters(
                    false,
                    new BigInteger("REGISTRATION_PUBLIC_KEY_MODULUS"),
                    new BigInteger("RSA_PUBLIC_EXPONENT"));

            byte[] unencrypted = Encoding.UTF8.GetBytes(org);
            RsaEngine rsaEncrypt = new RsaEngine();
            // Passing true sets the engine to the encrypt direction under the public key.
            rsaEncrypt.Init(true, pubParams);

            int inputBlockSize = rsaEncrypt.GetInputBlockSize();
            List<byte> encryptedTextResults = new List<byte>();

            for (int i = 0; i < unencrypted.Length; i += inputBlockSize)
            {
                // As in Decryption, the text is cut into input-sized slices and each slice's
                // output is appended in order, with Math.Min shortening the last slice.
                encryptedTextResults.AddRange(rsaEncrypt.ProcessBlock(unencrypted, i, Math.Min(inputBlockSize, unencrypted.Length - i)));
            }

            string cyperText = Convert.ToBase64String(encryptedTextResults.ToArray());

            return cyperText;
        }
    }
}
