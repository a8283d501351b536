namespace TelriNia.Xrm.PowerPack.PowerMailChimp.ExtensionPlugin.Tools
{
    /// <summary>The CRM entities whose fields merge tags map.</summary>
    public enum MergeType
    {
        LEAD,
        CONTACT,
        ACCOUNT
    }
}
