using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.Common
{
    /// <summary>
    /// Base of every extension. A CRM custom action (a "PowerAction", see <see cref="PowerAction"/>) names the
    /// extension class and passes strParams; the string that Execute returns is the action's result.
    /// </summary>
    [DataContract]
    public abstract class POExtension : JSONserializable
    {
        protected POExtension() { }

        public abstract string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service);
    }

    /// <summary>An error that an extension reports to the caller of the PowerAction.</summary>
    public class POExtensionException : Exception
    {
        public POExtensionException(string message) : base(message) { }
    }

    /// <summary>Messages shared by the extensions.</summary>
    public static class Helper
    {
        public static class ThrowException
        {
            public const string INPUT_PARAMETERS = "Invalid input parameters.";
        }
    }
}
