// Stand-in server: MailChimp's v2 API (and, later, the maker's hosted services) on 127.0.0.1, all working on one
// Store. Start: dotnet run --project stubs/MailChimpStandIn -- <port> [store.json]
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace MailChimpStandIn;

public static class StandInServer
{
    /// <summary>Starts serving the store on 127.0.0.1 at the port (0: a free one); returns the app and its address.</summary>
    public static (WebApplication App, string Address) Start(Store store, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        var app = builder.Build();

        app.MapPost("/2.0/{**method}", async (HttpContext context, string method) =>
        {
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            return Results.Text(V2Api.Handle(store, method, body, context.Request.QueryString.Value ?? ""), "application/json");
        });

        app.MapGet("/store", () => { lock (store) return Results.Text(Newtonsoft.Json.JsonConvert.SerializeObject(store, Newtonsoft.Json.Formatting.Indented), "application/json"); });

        app.StartAsync().GetAwaiter().GetResult();
        string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, address);
    }
}
