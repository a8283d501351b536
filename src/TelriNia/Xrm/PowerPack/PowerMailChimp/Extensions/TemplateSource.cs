/*
 * Validates the template id passed to a custom action and reports a failure as a small JSON
 * document. Execute splits the pipe-separated key=value parameter string into a dictionary and
 * reads the templateid entry. When that entry holds non-blank text it returns an empty string; any
 * exception raised while parsing or checking is turned into JSON carrying the exception message.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    using Microsoft.Xrm.Sdk;
    using Newtonsoft.Json;
    using TelriNia.Xrm.Common;
    using System;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;


    /// <summary>
    /// this custom action is utilized when a custom template is placed in the blast create & edit forms; it validates the template id and returns any error as json
    /// </summary>
    public class TemplateSource : POExtension
    {
        /// <summary>
        /// Constructor 
        /// </summary>
        public TemplateSource()
        {
        }


        /// <summary>
        /// Actual entry method to call from the custom action 
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            // A blank parameter string throws before the try block, so it reaches the caller as an
            // exception rather than as JSON.
            if (string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("Parameters cannot be blank.");

            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            tracingService.Trace("Custom Action Initialized...");


            string jsonResult = string.Empty;
            try
            {
                string[] arrParams = strParams.Split('|');
                // For templateid=T1|mode=edit this yields {templateid: T1, mode: edit}. A pair
                // without '=' or a repeated key throws here and ends up as the JSON error code,
                // and a value with a second '=' keeps only the text before it.
                var dctParams = arrParams.Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);

                // A missing templateid key throws KeyNotFoundException, which is reported the same
                // way as a blank id.
                string strTemplateId = dctParams["templateid"];
                if (string.IsNullOrWhiteSpace(strTemplateId))
                {
                    throw new Exception("Template not available.");
                }

            }
            catch (Exception ex)
            {
                using (var sw = new StringWriter())
                {
                    using (var writer = new JsonTextWriter(sw))
                    {
                        // Produces {"folders":[{"categories":[]},{"code":"<message>"}]}, with the
                        // error message in the second entry of the folders array.
                        writer.WriteStartObject();
                        writer.WritePropertyName("folders");
                        writer.WriteStartArray();
                        writer.WriteStartObject();
                        writer.WritePropertyName("categories");
                        writer.WriteStartArray();
                        writer.WriteEndArray();
                        writer.WriteEndObject(); writer.WriteStartObject();
                        writer.WritePropertyName("code");
                        writer.WriteValue(ex.Message);
                        writer.WriteEndObject();
                        writer.WriteEndArray();
                        writer.WriteEndObject();
                        jsonResult = sw.ToString();

                    }
                }
            }
            // An empty string means the template id passed validation.
            return jsonResult;
        }

    }
}
