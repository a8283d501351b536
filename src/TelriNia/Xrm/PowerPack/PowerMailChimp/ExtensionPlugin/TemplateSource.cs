/*
 * Turns a parameter string naming a Mailchimp template into a JSON packet that holds the
 * template's HTML source and a plain-text preview. Execute parses the pipe-separated key=value
 * pairs and reads the API key from new_configurationsetting records. It then asks the Mailchimp
 * client for the template and converts the HTML to text. Any failure after the blank-input check
 * is caught and written as a JSON packet with an empty content array and an error entry, so
 * callers get JSON instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk;
using TelriNia.PowerMailChimp;
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    public class TemplateSource : Common.POExtension
    {
        #region Overridden Properties
        public override string Execute(string strParams, IServiceProvider context, IOrganizationService service)
        {
            // This check sits outside the try block, so blank input is the one failure that
            // reaches the caller as an exception instead of error JSON.
            if (string.IsNullOrWhiteSpace(strParams))
                throw new Common.POExtensionException("The input parameters must not be null or empty.");
            
            string result = string.Empty;

            try{
                // "TemplateID=42|Foo=bar" gives {TemplateID:42, Foo:bar}. A pair without '=' fails
                // on x[1] and a repeated key fails in ToDictionary, and both end in the error
                // packet. Text after a second '=' in a pair is dropped.
                Dictionary<string,string> inputParamsDict = strParams.Split('|').Select(x =>x.Split('=')).ToDictionary(x => x[0], x => x[1]);
                // A missing TemplateID key throws KeyNotFoundException, which the catch below
                // turns into the error packet.
                string templateID = inputParamsDict["TemplateID"];
                if (string.IsNullOrWhiteSpace(templateID))
                    throw (new Exception("Please provide MailchimpTemplateID"));
                
                string apiKey = ReadApikeyFromSettings(service);

                // Holds two entries: index 0 is the HTML source and index 1 is the preview text.
                List<string> templateInfo = QueryMailchimpForTemplate(templateID, apiKey);
                using (StringWriter resultString = new StringWriter())
                using (JsonWriter writer = new JsonTextWriter(resultString))
                {
                    // Produces
                    // {"dataPacket":[{"content":[{"channel1":source,"channel2":preview}]}]}, and
                    // JsonTextWriter escapes quotes in both values.
                    writer.WriteStartObject();
                    writer.WritePropertyName("dataPacket");
                    writer.WriteStartArray();
                    writer.WriteStartObject();
                    writer.WritePropertyName("content");
                    writer.WriteStartArray();
                    writer.WriteStartObject();
                    writer.WritePropertyName("channel1");
                    writer.WriteValue(templateInfo[0]);
                    writer.WritePropertyName("channel2");
                    writer.WriteValue(templateInfo[1]);
                    writer.WriteEndObject();
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    result = resultString.ToString();
                }

            }
            catch (Exception ex)
            {
                using (StringWriter resultString = new StringWriter())
                using (JsonWriter writer = new JsonTextWriter(resultString))
                {
                    // The error shape is {"dataPacket":[{"content":[]},{"error":message}]}, with
                    // the empty content array in the first element and the message in a second
                    // element.
                    writer.WriteStartObject();
                    writer.WritePropertyName("dataPacket");
                    writer.WriteStartArray();
                    writer.WriteStartObject();
                    writer.WritePropertyName("content");
                    writer.WriteStartArray();
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    writer.WriteStartObject();
                    writer.WritePropertyName("error");
                    writer.WriteValue(ex.Message);
                    writer.WriteEndObject();
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    result = resultString.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Fetches only the rows named exactly "MailChimp API Key" or "Mailchimp Settings
        /// Configuration" (OR filter). It returns only when it meets a "MailChimp API Key" row that
        /// has both columns, and it lowercases that value. Every other path, including zero rows,
        /// ends in the same exception.
        /// </summary>
        private string ReadApikeyFromSettings(IOrganizationService service)
        {
            ConditionExpression apiKeyCondition = new ConditionExpression();
            apiKeyCondition.Operator = ConditionOperator.Equal;
            apiKeyCondition.AttributeName = "new_name";
            apiKeyCondition.Values.Add("MailChimp API Key");
            ConditionExpression settingsCondition = new ConditionExpression();
            settingsCondition.Operator = ConditionOperator.Equal;
            settingsCondition.AttributeName = "new_name";
            settingsCondition.Values.Add("Mailchimp Settings Configuration");
            FilterExpression filter = new FilterExpression();
            filter.FilterOperator = LogicalOperator.Or;
            filter.Conditions.Add(apiKeyCondition);
            filter.Conditions.Add(settingsCondition);
            QueryExpression query = new QueryExpression("new_configurationsetting");
            query.ColumnSet = new ColumnSet(new string[] { "new_name", "new_value" });
            query.Criteria = filter;
            EntityCollection ec = service.RetrieveMultiple(query);
            if (ec != null)
            {
                if (ec.Entities.Count == 0)
                    throw (new Exception("please make sure Mailchimp Setting is configured properly"));
                string name = "";
                string value = "";
                foreach (Entity entity in ec.Entities)
                {
                    // Rows that lack either column are skipped.
                    if (entity.Attributes.ContainsKey("new_value") && entity.Attributes.ContainsKey("new_name"))
                    {
                        if (entity.GetAttributeValue<String>("new_name") == "Mailchimp Settings Configuration")
                            name = entity.GetAttributeValue<String>("new_value").ToString();
                        if (entity.GetAttributeValue<String>("new_name") == "MailChimp API Key")
                            return entity.GetAttributeValue<String>("new_value").ToString().ToLower();

                    }
                }
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value))
                    throw (new Exception("please make sure Mailchimp Setting is configured properly"));
            }
            else
                throw (new Exception("please make sure Mailchimp Setting is configured properly"));
            throw (new Exception("please make sure Mailchimp Setting is configured properly"));
        }

        /// <summary>
        /// Int32.Parse throws FormatException for a non-numeric ID such as "abc", and Execute's
        /// catch reports that message.
        /// </summary>
        private List<string> QueryMailchimpForTemplate(string templateID, string apiKey)
        {
            var templateInfo = new List<string>();
            var htmlToText = new Common.POHtmlToText();
            TelriNia.PowerMailChimp.PowerMailChimp powermailchimp = new TelriNia.PowerMailChimp.PowerMailChimp(apiKey, Constants.ApiEndpoint);
            TelriNia.PowerMailChimp.TemplateInfo templateResult = powermailchimp.GetTemplateInfo(Int32.Parse(templateID), new Template_Info_Types_Options());
            string source = templateResult.Source;
             string previewtext=htmlToText.Convert(source);
             // The preview is cut to its first 4000 characters, so a 5200-character text keeps
             // characters 0 to 3999. The HTML source is returned uncut.
             if (previewtext.Length > 4000)
                 previewtext = previewtext.Substring(0, 4000);
            templateInfo.Add(source);
            templateInfo.Add(previewtext);
            return templateInfo;

        }
        #endregion
    }
}
