namespace TelriNia.Xrm.PowerPack.PowerMailChimp
{
    /// <summary>What ConfigExtension is asked to do; its params start with the action's name.</summary>
    public enum Action
    {
        Config
    }
}
