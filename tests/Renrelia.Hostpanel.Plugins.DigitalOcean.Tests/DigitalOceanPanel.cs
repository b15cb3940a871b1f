using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Hostpanel.Host;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Stubs.Api;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>
/// The panel's side in the tests: the provider built as the example builds it, with the loopback
/// transport and a JSON file store, against the DigitalOcean API stand-in started in-process.
/// </summary>
internal sealed class DigitalOceanPanel
{
    public const string Token = "test-token";

    private static readonly Lazy<Task<DigitalOceanApiServer>> Shared = new(() => StartAsync());
    private static int _lastService = 1000;

    private readonly int _port;

    public DigitalOceanPanel(int port, string token = Token, string region = "nyc3")
    {
        _port = port;
        IConfiguration settings = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["digitalocean:region"] = region }).Build();
        Store = new JsonFilePluginStore(Path.Combine(Path.GetTempPath(), $"panel-store-{Guid.NewGuid():N}.json"));
        Provider = new DigitalOceanProvisioningProvider(settings,
            NullLogger<DigitalOceanProvisioningProvider>.Instance, new LoopbackPanelTransport(port), Store);
        Server = new PanelServerConnection("api.digitalocean.com", 443, true, token);
    }

    public DigitalOceanProvisioningProvider Provider { get; }

    public JsonFilePluginStore Store { get; }

    public PanelServerConnection Server { get; }

    /// <summary>Actions complete a fifth of a second after they start unless the test asks otherwise.</summary>
    public static Task<DigitalOceanApiServer> StartAsync(double actionSeconds = 0.2) =>
        DigitalOceanApiServer.StartAsync(["--port", "0", "--token", Token, "--actionSeconds", actionSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)]);

    /// <summary>A panel on the stand-in that the tests share; each test keeps to services of its own.</summary>
    public static async Task<DigitalOceanPanel> SharedAsync(string token = Token) => new((await Shared.Value).Port, token);

    /// <summary>A panel whose transport reaches a port where nothing listens, so any request would fail.</summary>
    public static DigitalOceanPanel Unreachable()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new DigitalOceanPanel(port);
    }

    public static PanelService NewService(string? reference = null) => new(Interlocked.Increment(ref _lastService), reference);

    public PanelAccountContext Account(PanelService service) => new(Server, service);

    /// <summary>Creates the service's droplet through the provider and gives the service with the kept reference.</summary>
    public async Task<PanelService> CreateAsync(string plan = "s-1vcpu-1gb")
    {
        PanelService service = NewService();
        var created = await Provider.CreateServerAsync(new(Server, service, $"web-{service.ServiceId}",
            new(plan, null, null, null), "ubuntu-24-04-x64", "Str0ng-Passw0rd!", null, null, null), default);
        Assert.Equal(PanelOutcome.Done, created.Outcome);
        return service with { ProvisioningRef = created.Value!.Reference };
    }

    public async Task<JsonNode> DropletAsync(PanelService service) =>
        (await SendAsync(HttpMethod.Get, "droplets/" + service.ProvisioningRef))["droplet"]!;

    /// <summary>Waits until the stand-in has completed every action on the droplet.</summary>
    public async Task<JsonNode> SettledAsync(PanelService service)
    {
        for (int i = 0; i < 50; i++)
        {
            JsonNode droplet = await DropletAsync(service);
            if (!droplet["locked"]!.GetValue<bool>()) return droplet;
            await Task.Delay(100);
        }

        throw new TimeoutException("The droplet stayed locked.");
    }

    /// <summary>Asks the stand-in directly, as the platform's own console would, to see what the plug-in did.</summary>
    public async Task<JsonNode> SendAsync(HttpMethod method, string path, string? body = null)
    {
        using HttpClient client = new LoopbackPanelTransport(_port).CreateClient();
        using var request = new HttpRequestMessage(method, "https://api.digitalocean.com/v2/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await client.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        return text.Length == 0 ? new JsonObject() : JsonNode.Parse(text)!;
    }
}

/// <summary>A stand-in of the tests' class alone, for counts that other tests must not change.</summary>
public sealed class OwnDigitalOceanApi : IAsyncLifetime
{
    public DigitalOceanApiServer Api { get; private set; } = null!;

    public async Task InitializeAsync() => Api = await DigitalOceanPanel.StartAsync();

    public async Task DisposeAsync() => await Api.DisposeAsync();
}
