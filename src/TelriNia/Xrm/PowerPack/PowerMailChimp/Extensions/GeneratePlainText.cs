using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using System;
using System.ComponentModel;

using Newtonsoft.Json;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    /// <summary>
	/// Description:		generate plain text
	/// <para>Parameters: Json,Custom</para>  
	/// <para>SAMPLE</para>
    /// <para>Params = {"contents":"Hello,,World !!We hope emails get to your customers' inboxes, not spam folders. Use the templates below to design responsive and engaging emails.View email as :Email... - Allows you to branch content., Hello, and world. Have a good day !!, Whenever you need an email, our goal is to make sure you have the inspiration and information you need to create amazing email campaigns.Create welcome emailsGet to know your customers better. Many brands like to send a welcome email as soon as a new customer opts in.Create thank you emailsKeep making your subscribers feel special after they purchase something or complete an action with a thank you email.Create sales emailsDrive engagement and revenue with off-brand emails that promote sales. Double your open rate with our tips for promotional offers.,!!Referral Program!Here is an example of a referral program that uses MailChimp's custom lists with Mustache tags to update information and track new program participants.,!!Refer your Friends!,!You will be the Envy of your friends!,!!You have referred *|FNAME|* *|LNAME|* to join our program and your friend will be notified of your referral and our program's details!!Terms and Conditions","hasError":false}</para>
	/// <para>Configuration Steps: NA</para>
    /// </summary>
    public class GeneratePlainText : POExtension
    {
        /// <summary>
        /// Shape of the JSON both read from and written back to the caller; the same object carries
        /// the result or the error text.
        /// </summary>
        internal class Parameters
        {
            [DefaultValue(false)]
            public bool HasError { get; set; }
            public string Contents { get; set; }
        }

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public GeneratePlainText() : base() { }
        #endregion Constructors

        /// <summary>
        /// Override of the base Execute method that runs the logic for this plugin.
        /// </summary>
        /// <param name="strParams"> strParams</param>
        /// <param name="context">IServiceProvider</param>
        /// <param name="service">IOrganizationService</param>
        /// <returns></returns>
        public override string Execute(string strParams, IServiceProvider context, IOrganizationService service)
        {
            // Empty input throws instead of returning JSON with HasError set, unlike the other
            // failure paths.
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException(Helper.ThrowException.INPUT_PARAMETERS);

            ITracingService tracingService = (ITracingService)context.GetService(typeof(ITracingService));
            tracingService.Trace("entering GeneratePlainText Plugin");

            Parameters parameters = new Parameters();
            try
            {
                // Property names match the JSON without regard to case, so "contents" and
                // "hasError" fill Contents and HasError.
                parameters = JsonConvert.DeserializeObject<Parameters>(strParams);
                // Empty HTML is reported as an error in the returned JSON, not as an exception.
                if (string.IsNullOrWhiteSpace(parameters.Contents))
                {
                    parameters.HasError = true;
                    parameters.Contents = "Html content is empty";
                    return JsonConvert.SerializeObject(parameters);
                }

                POHtmlToText htmlToText = new POHtmlToText();
                string htmlToPlainText = htmlToText.Convert(parameters.Contents);
                string lineBreaks = string.Empty;
                lineBreaks += System.Environment.NewLine;
                lineBreaks += System.Environment.NewLine;
                lineBreaks += System.Environment.NewLine;
                lineBreaks += Environment.NewLine;
                // Longer text is cut to its first 3877 characters and prefixed with four line
                // breaks; shorter text is returned whole with no prefix. With a two-character
                // NewLine, truncated output is 3885 characters long.
                if (htmlToPlainText.Length >= 3877)
                    parameters.Contents = lineBreaks + htmlToPlainText.Substring(0, 3877);
                else
                    parameters.Contents = htmlToPlainText;

                parameters.HasError = false;
                return JsonConvert.SerializeObject(parameters);
            }
            catch (Exception e)
            {
                // Any failure, including malformed JSON, returns HasError true with the exception
                // message as Contents.
                parameters.HasError = true;
                parameters.Contents = e.Message;
                return JsonConvert.SerializeObject(parameters);
            }
        }
    }
}
