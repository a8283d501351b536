/*
 * Only compile-time string constants live here, in POCommonKeys; a const value is copied into each
 * assembly that uses it when that assembly is built, so a change reaches it only after rebuilding.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp
{
    /// <summary>Parameter names that the extensions read from strParams.</summary>
    public static class Consts
    {
        public static class POCommonKeys
        {
            public const string Param = "Expected parameters:";
            public const string BlastId = "BlastId";
            public const string BlastGuid = "BlastGuid";
            public const string Guid = "<guid>";
            public const string host = "host";
            public const string value = "<value>";
        }
    }
}
