namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Operations
{
    /// <summary>Names shared by the plug-ins of this namespace.</summary>
    public static class Constants
    {
        /// <summary>The name of the pre-image that the delete steps register.</summary>
        public const string PreImage = "PreImage";
    }
}
