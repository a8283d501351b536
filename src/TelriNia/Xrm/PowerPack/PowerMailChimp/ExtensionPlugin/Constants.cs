namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    /// <summary>Names shared by the extensions of this namespace.</summary>
    public static class Constants
    {
        /// <summary>The scheme the v2 client is built with.</summary>
        public const string ApiEndpoint = "https";
        public const string ACCOUNT_ENTITY = "account";
        public const string CONTACT_ENTITY = "contact";
        public const string LEAD_ENTITY = "lead";

        /// <summary>The cloud integration service; the rest of the address is the list or account id.</summary>
        public const string CloudServiceBaseURL = "https://cloud.example/";
        /// <summary>The service principal name of the cloud integration service.</summary>
        public const string KyID = "host/cloud.example";
        public const string CloudServiceMessage = "The contact has been sent to the cloud service for synchronization.";
    }
}
