// Stand-in for MailChimp's v2 API (see StandInServer): dotnet run --project stubs/MailChimpStandIn -- <port> [store.json]
using MailChimpStandIn;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: MailChimpStandIn <port> [store.json]");
    return 2;
}

var store = args.Length > 1 ? Store.Load(args[1]) : new Store();
var (app, address) = StandInServer.Start(store, port);
Console.WriteLine("MailChimp v2 API stand-in: MAILCHIMP_API_ROOT=" + address + "/2.0");
app.WaitForShutdown();
return 0;
