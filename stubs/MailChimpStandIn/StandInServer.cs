// Stand-in server: MailChimp's v2 API and the maker's hosted and cloud services on 127.0.0.1, all working on one
// Store. Start: dotnet run --project stubs/MailChimpStandIn -- <port> [store.json] [certificate.pfx]
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace MailChimpStandIn;

public static class StandInServer
{
    /// <summary>
    /// Starts serving the store on 127.0.0.1 at the port (0: a free one), over https when a certificate is given;
    /// returns the app and its address.
    /// </summary>
    public static (WebApplication App, string Address) Start(Store store, int port, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => { if (certificate != null) l.UseHttps(certificate); }));
        var app = builder.Build();

        // The hosted services at their paths, and the cloud service (SOAP 1.1) at any other path.
        app.MapPost("/{**path}", async (HttpContext context) =>
        {
            string request = await new StreamReader(context.Request.Body).ReadToEndAsync();
            string? soapAction = context.Request.Headers["SOAPAction"].FirstOrDefault();
            string reply = PmcServiceApi.Handle(store, request, soapAction, context.Request.Path.Value ?? "");
            return Results.Text(reply, string.IsNullOrEmpty(soapAction) ? "application/soap+xml; charset=utf-8" : "text/xml; charset=utf-8");
        });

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
