// Stand-in for MailChimp's v2 API and the maker's hosted service (see StandInServer):
// dotnet run --project stubs/MailChimpStandIn -- <port> [store.json] [certificate.pfx]
using MailChimpStandIn;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: MailChimpStandIn <port> [store.json] [certificate.pfx]");
    return 2;
}

var store = args.Length > 1 ? Store.Load(args[1]) : new Store();
var certificate = args.Length > 2 ? System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(args[2], null) : null;
var (app, address) = StandInServer.Start(store, port, certificate);
Console.WriteLine("stand-in at " + address + ": MAILCHIMP_API_ROOT=" + address + "/2.0; the hosted service at " + address + "/PMCService.svc");
app.WaitForShutdown();
return 0;
