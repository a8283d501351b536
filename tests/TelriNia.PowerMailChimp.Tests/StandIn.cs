using System.Security.Cryptography.X509Certificates;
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
            var (_, address) = StandInServer.Start(s, 0, X509CertificateLoader.LoadPkcs12FromFile(CertificatePath(), null));
            Environment.SetEnvironmentVariable("MAILCHIMP_API_ROOT", address + "/2.0");
            Environment.SetEnvironmentVariable("PMC_CLOUD_ROOT", address);
            Address = address;
            return s;
        });

        /// <summary>A stand-in of the test's own, over https, on a store that no other test changes; returns its root.</summary>
        public static string StartPrivate(Store privateStore) =>
            StandInServer.Start(privateStore, 0, X509CertificateLoader.LoadPkcs12FromFile(CertificatePath(), null)).Address;

        /// <summary>The stand-in's https root, e.g. https://127.0.0.1:40123.</summary>
        public static string Address { get; private set; }

        /// <summary>stubs/MailChimpStandIn/standin.pfx, which stubs/MailChimpStandIn/make-cert.sh makes.</summary>
        private static string CertificatePath()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "TelriNia.PowerMailChimp.slnx")))
                    return Path.Combine(dir.FullName, "stubs", "MailChimpStandIn", "standin.pfx");
            throw new FileNotFoundException("the repository root");
        }

        /// <summary>The running stand-in's data; lock it while changing it.</summary>
        public static Store Store => store.Value;

        public static string Url
        {
            get { _ = store.Value; return Address; }
        }

        /// <summary>Makes the stand-in's services know the organization of this CRM.</summary>
        public static void Connect(Crm crm)
        {
            lock (Store) Store.Orgs.Add(new OrgData { Token = new TelriNia.Xrm.Common.OrgToken(crm.OrganizationId, "contoso").ToTokenString() });
        }

        /// <summary>An https root on this machine where nothing listens.</summary>
        public static string Unreachable()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "https://127.0.0.1:" + port;
        }

        public static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 10);
    }
}
