// Stand-in for the DigitalOcean API: an HTTPS server on 127.0.0.1 serving the v2 routes the plug-in calls.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Stubs.Api;

/// <summary>
/// The running stand-in. Settings come from the command line or from DOAPI_ environment
/// variables: token (required), port (8443; 0 takes a free one), actionSeconds (1), guestLoad (0.1).
/// </summary>
public sealed class DigitalOceanApiServer : IAsyncDisposable
{
    private const int DefaultPerPage = 20;
    private const int MaxPerPage = 200;

    private readonly WebApplication _app;

    private DigitalOceanApiServer(WebApplication app)
    {
        _app = app;
        Port = new Uri(app.Urls.First()).Port;
    }

    public int Port { get; }

    /// <summary>Builds the server from its settings, starts it and gives it back with the port it listens on.</summary>
    public static async Task<DigitalOceanApiServer> StartAsync(string[] args)
    {
        IConfiguration settings = new ConfigurationBuilder().AddEnvironmentVariables("DOAPI_").AddCommandLine(args).Build();
        string token = settings["token"] is { Length: > 0 } given
            ? given
            : throw new InvalidOperationException("The stand-in needs the API token it accepts: --token <token>.");
        int port = int.Parse(settings["port"] ?? "8443", CultureInfo.InvariantCulture);
        var cloud = new DigitalOceanCloud(TimeProvider.System,
            TimeSpan.FromSeconds(double.Parse(settings["actionSeconds"] ?? "1", CultureInfo.InvariantCulture)),
            double.Parse(settings["guestLoad"] ?? "0.1", CultureInfo.InvariantCulture));

        WebApplicationBuilder builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.Logging.AddConsole().SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddRoutingCore();
        builder.WebHost.UseKestrelCore().ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(Certificate())));
        WebApplication app = builder.Build();
        app.Use((context, next) => GuardAsync(context, next, token));
        app.UseRouting();
        Map(app.MapGroup("/v2"), cloud);
        app.MapFallback(() => Error(DigitalOceanCloudException.NotFound()));
        await app.StartAsync();
        return new DigitalOceanApiServer(app);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static void Map(RouteGroupBuilder v2, DigitalOceanCloud cloud)
    {
        v2.MapGet("/droplets", (HttpRequest request) =>
            Ok(cloud.ListDroplets(request.Query["tag_name"].FirstOrDefault(), Paging(request))));
        v2.MapPost("/droplets", async (HttpRequest request) =>
            Ok(cloud.CreateDroplet(await BodyAsync(request)), 202));
        v2.MapGet("/droplets/{id:long}", (long id) => Ok(cloud.GetDroplet(id)));
        v2.MapDelete("/droplets/{id:long}", (long id) => NoContent(() => cloud.DeleteDroplet(id)));
        v2.MapPost("/droplets/{id:long}/actions", async (long id, HttpRequest request) =>
            Ok(cloud.StartAction(id, await BodyAsync(request)), 201));
        v2.MapGet("/droplets/{id:long}/actions", (long id, HttpRequest request) => Ok(cloud.ListActions(id, Paging(request))));
        v2.MapGet("/droplets/{id:long}/snapshots", (long id, HttpRequest request) =>
            Ok(cloud.ListSnapshots(id, Paging(request))));
        v2.MapGet("/actions/{id:long}", (long id) => Ok(cloud.GetAction(id)));
        v2.MapDelete("/snapshots/{id:long}", (long id) => NoContent(() => cloud.DeleteSnapshot(id)));

        v2.MapGet("/sizes", (HttpRequest request) =>
            Ok(Paging(request).Of("sizes", DigitalOceanCatalogue.Sizes.Select(DigitalOceanCloud.Show))));
        v2.MapGet("/regions", (HttpRequest request) =>
            Ok(Paging(request).Of("regions", DigitalOceanCatalogue.Regions.Select(DigitalOceanCloud.Show))));
        // Every image of the catalogue is a distribution image; no other type is offered.
        v2.MapGet("/images", (HttpRequest request) => Ok(Paging(request).Of("images", DigitalOceanCatalogue.Images
            .Where(_ => request.Query["type"].FirstOrDefault() is null or "distribution").Select(DigitalOceanCloud.Show))));
        v2.MapGet("/images/{slug}", (string slug) => DigitalOceanCatalogue.Images.FirstOrDefault(image => image.Slug == slug)
            is { } image ? Ok(new JsonObject { ["image"] = DigitalOceanCloud.Show(image) }) : Error(DigitalOceanCloudException.NotFound()));

        v2.MapGet("/firewalls", (HttpRequest request) => Ok(cloud.ListFirewalls(Paging(request))));
        v2.MapPost("/firewalls", async (HttpRequest request) => Ok(cloud.SaveFirewall(null, await BodyAsync(request)), 202));
        v2.MapPut("/firewalls/{id}", async (string id, HttpRequest request) => Ok(cloud.SaveFirewall(id, await BodyAsync(request))));
        v2.MapDelete("/firewalls/{id}", (string id) => NoContent(() => cloud.DeleteFirewall(id)));

        v2.MapGet("/monitoring/metrics/droplet/{metric}", (string metric, HttpRequest request) =>
            Ok(cloud.Metrics(metric, Number(request, "host_id"), Number(request, "start"), Number(request, "end"))));
    }

    /// <summary>Refuses a request without the bearer token, and answers the account's refusals with their status and id.</summary>
    private static async Task GuardAsync(HttpContext context, RequestDelegate next, string token)
    {
        // This stub accepts only the single token given at start and sends no rate-limit headers.
        // The real API accepts any valid token of the account and returns ratelimit headers on its
        // answers.
        if (context.Request.Headers.Authorization.ToString() != "Bearer " + token)
        {
            await Error(new DigitalOceanCloudException(401, "unauthorized", "Unable to authenticate you.")).ExecuteAsync(context);
            return;
        }

        try
        {
            await next(context);
        }
        catch (DigitalOceanCloudException refusal)
        {
            await Error(refusal).ExecuteAsync(context);
        }
    }

    private static IResult Ok(JsonObject body, int status = 200) => Results.Json(body, statusCode: status);

    private static IResult NoContent(Action work)
    {
        work();
        return Results.NoContent();
    }

    private static IResult Error(DigitalOceanCloudException refusal) =>
        Results.Json(new JsonObject { ["id"] = refusal.Id, ["message"] = refusal.Message }, statusCode: refusal.Status);

    private static async Task<JsonObject> BodyAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject
                ?? throw DigitalOceanCloudException.Unprocessable("the body is not a JSON object");
        }
        catch (JsonException)
        {
            throw DigitalOceanCloudException.Unprocessable("the body is not JSON");
        }
    }

    private static long Number(HttpRequest request, string name) =>
        long.TryParse(request.Query[name].FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? value
            : throw DigitalOceanCloudException.Unprocessable(name + " must be a number");

    private static DigitalOceanPaging Paging(HttpRequest request)
    {
        int Read(string name, int fallback) =>
            int.TryParse(request.Query[name].FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out int value)
            && value > 0 ? value : fallback;

        return new DigitalOceanPaging(Read("page", 1), Math.Min(Read("per_page", DefaultPerPage), MaxPerPage), page =>
            QueryHelpers.AddQueryString(Link(request, request.Path),
                request.Query.Where(pair => pair.Key != "page").SelectMany(pair => pair.Value.Select(value =>
                    new KeyValuePair<string, string?>(pair.Key, value)))
                    .Append(new("page", page.ToString(CultureInfo.InvariantCulture)))));
    }

    private static string Link(HttpRequest request, string path) => $"https://{request.Host}{path}";

    /// <summary>A self-signed certificate for the API's name and the loopback address, made at each start.</summary>
    private static X509Certificate2 Certificate()
    {
        // This stub's certificate is self-signed, unlike the publicly issued certificate of the
        // real API. A client reaches this stub only if it trusts this certificate explicitly or
        // skips validation.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=api.digitalocean.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("api.digitalocean.com");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Reloaded from PKCS#12 so that the key is one the TLS layer can use on every platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    }
}
