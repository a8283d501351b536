using MailChimpStandIn;

namespace TelriNia.PowerMailChimp.Tests
{
    /// <summary>One stand-in server for the whole test run, in-process on a free port; the v2 client is pointed at it.</summary>
    public static class StandIn
    {
        public const string ApiKey = "0123456789abcdef-us1";

        private static readonly Lazy<Store> store = new Lazy<Store>(() =>
        {
            var s = new Store { ApiKeys = { ApiKey } };
            var (_, address) = StandInServer.Start(s, 0);
            Environment.SetEnvironmentVariable("MAILCHIMP_API_ROOT", address + "/2.0");
            return s;
        });

        /// <summary>The running stand-in's data; lock it while changing it.</summary>
        public static Store Store => store.Value;

        public static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 10);
    }
}
