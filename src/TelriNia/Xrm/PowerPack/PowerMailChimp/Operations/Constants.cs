namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Operations
{
    /// <summary>Names shared by the 001 plug-ins.</summary>
    public static class Constants
    {
        /// <summary>The name of the pre-image that the delete steps register.</summary>
        public const string PreImage = "PreImage";
    }
}
