/*
 * Turns an HTML body into plain text for an extension call. The parameter string is JSON that
 * deserializes into ReqMsg, and POHtmlToText converts its Contents, which is then cut to 4000
 * characters. The same JSON shape goes back, with HasError set and Contents replaced by a message
 * when the content is blank or a step inside the try throws.
 */
using System;
using System.ComponentModel;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using Newtonsoft.Json;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    public class GeneratePlainText : POExtension
    {
        public GeneratePlainText()
        {
        }

        /// <summary>
        /// Main Execution
        /// </summary>
        public override string Execute(string strParams, IServiceProvider context, IOrganizationService service)
        {
            var ret = new ReqMsg();

            // This check sits outside the try, so a blank parameter string reaches the caller as
            // an exception rather than as error JSON.
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("Invalid parameters. e.g. <html content>");

            try
            {
              
                // Convert HTML to plain text
                ret = JsonConvert.DeserializeObject<ReqMsg>(strParams);

                if (string.IsNullOrWhiteSpace(ret.Contents))
                {
                    ret.HasError = true;
                    ret.Contents = "Plain Text - Null Content";
                    return JsonConvert.SerializeObject(ret);
                }

                var conv = new POHtmlToText();
                string strPlaintxt = conv.Convert(ret.Contents);

                // A 4,500-character result keeps only its first 4,000 characters.
                if (strPlaintxt.Length > 4000)
                    strPlaintxt = strPlaintxt.Substring(0, 4000); // Truncate to Max number of chars

                ret.HasError = false;
                ret.Contents = strPlaintxt;
                return JsonConvert.SerializeObject(ret);
            }
            catch (Exception exc)
            {
                ret.HasError = true;
                ret.Contents = exc.Message;
                return JsonConvert.SerializeObject(ret);
            }

        }

    
        internal class ReqMsg
        {
            [DefaultValue(false)]
            public bool HasError { get; set; }

            public string Contents { get; set; }
        }
    }
}
