namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin
{
    /// <summary>Names shared by the 006 extensions.</summary>
    public static class Constants
    {
        /// <summary>The scheme the v2 client is built with.</summary>
        public const string ApiEndpoint = "https";
        public const string ACCOUNT_ENTITY = "account";
        public const string CONTACT_ENTITY = "contact";
        public const string LEAD_ENTITY = "lead";
    }
}
