/*
 * Supplies CleanupExtensionBase with two fixed name lists: web resource file names and CRM entity
 * logical names.
 */
using TelriNia.Xrm.PowerPack.Configuration;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.RegistrationExtension.POCleanupExtension
{
   
    [DataContract]
    public class PowerMailChimpCleanupExtension : CleanupExtensionBase
    {
        /// <summary>
        /// Static fields are initialized before any instance constructor runs, so WebResources and
        /// Files are already set when they are passed to the base constructor, even though they are
        /// declared below it.
        /// </summary>
        public PowerMailChimpCleanupExtension()
            : base(WebResources, Files)
        {}

        private static readonly string[] WebResources = { "new_MailChimpIconNormal.png", "new_MailChimpIconSmall.gif" };
        private static readonly string[] Files = { "sdkmessageprocessingstepimage", "sdkmessageprocessingstepsecureconfig", "sdkmessageprocessingstep", "asyncoperation", "sdkmessageprocessingstepimage", "sdkmessageprocessingstepsecureconfig", "sdkmessageprocessingstep", "sdkmessage", "sdkmessagefilter", "workflow", "new_servicemanifest", "new_service", "connectionconfiguration", "postimage", "pluginassembly" };
    }
}
