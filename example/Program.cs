// The host's part: builds DigitalOceanProvisioningProvider as the panel would, runs the one
// capability that the command names, and prints what comes back.
using System.Collections;
using System.Globalization;
using Hostpanel.Host;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application;

// Environment variables are added after the JSON file, so a variable overrides the JSON key of the
// same name. A double underscore in a variable name stands for the colon, as panel__apiToken for
// panel:apiToken.
IConfiguration configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .AddEnvironmentVariables()
    .Build();
using ILoggerFactory logging = LoggerFactory.Create(builder => builder.AddConsole());
// This code and the connection below run before the try. A panel:apiPort that is not a whole
// number therefore ends the program with an unhandled FormatException, not the one-line message
// and exit code 1. Missing keys fall back to port 8443 and panel-store.json.
var provider = new DigitalOceanProvisioningProvider(configuration,
    logging.CreateLogger<DigitalOceanProvisioningProvider>(),
    new LoopbackPanelTransport(int.Parse(configuration["panel:apiPort"] ?? "8443", CultureInfo.InvariantCulture)),
    new JsonFilePluginStore(configuration["panel:storePath"] ?? "panel-store.json"));
// Every command uses this one connection. A missing panel:apiToken is passed on as the empty
// string and does not stop the program here.
var server = new PanelServerConnection("api.digitalocean.com", 443, true, configuration["panel:apiToken"] ?? string.Empty);

// Every argument after the command is a "--name value" pair; --option and --rule may repeat.
List<(string Name, string Value)> flags = [];
// Starting at 1 skips the command in args[0], and the i + 1 bound drops a trailing name that has
// no value. TrimStart strips any number of dashes, so "-plan" and "--plan" match alike. Values are
// taken as given, so a missing value shifts the pairs: "--name --plan x" reads name as "--plan"
// and drops "x".
for (int i = 1; i + 1 < args.Length; i += 2) flags.Add((args[i].TrimStart('-'), args[i + 1]));
// An absent name yields the default tuple, whose Value is null. A repeated name yields its last
// value.
string? One(string name) => flags.LastOrDefault(flag => flag.Name == name).Value;
// The exception is caught below, so a missing --plan prints "ArgumentException: --plan is
// required." and the program exits with code 1.
string Need(string name) => One(name) ?? throw new ArgumentException($"--{name} is required.");
IEnumerable<string> All(string name) => flags.Where(flag => flag.Name == name).Select(flag => flag.Value);
PanelService Service() => new(int.Parse(Need("service"), CultureInfo.InvariantCulture), One("ref"));
PanelAccountContext Account() => new(server, Service());
VirtualServerPlan Plan() => new(Need("plan"), null, null, null);
// Only the first '=' splits, so "a=b=c" maps a to "b=c" and a bare "flag" maps to the empty
// string. If two --option flags use the same key, ToDictionary throws.
Dictionary<string, string> Options() => All("option").Select(option => option.Split('=', 2))
    .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);

try
{
    CancellationToken ct = CancellationToken.None;
    // The helpers run only inside the chosen arm, so each command needs only its own flags. With
    // no arguments at all, the empty string falls through to the unknown-command arm.
    object result = (args.FirstOrDefault() ?? string.Empty) switch
    {
        "test-connection" => await provider.TestServerConnectionAsync(new(server), ct),
        "list-plans" => await provider.ListPlansAsync(new(server), ct),
        "list-locations" => await provider.ListLocationsAsync(new(server), ct),
        "list-images" => await provider.ListImagesAsync(new(server), ct),
        "list-servers" => await provider.ListServersAsync(new(server, One("cursor")), ct),
        "create" => await provider.CreateServerAsync(new(server, Service(), Need("name"), Plan(), Need("image"),
            Need("password"), One("key"), One("location"), Options()), ct),
        "start" => await provider.StartServerAsync(Account(), ct),
        "stop" => await provider.StopServerAsync(Account(), ct),
        "reboot" => await provider.RebootServerAsync(Account(), ct),
        "suspend" => await provider.SuspendServerAsync(new(server, Service()), ct),
        "unsuspend" => await provider.UnsuspendServerAsync(Account(), ct),
        "terminate" => await provider.TerminateServerAsync(new(server, Service()), ct),
        "rebuild" => await provider.RebuildServerAsync(new(server, Service()), ct),
        "reset-password" => await provider.ResetRootPasswordAsync(new(server, Service()), ct),
        "console" => await provider.CreateConsoleSessionAsync(Account(), ct),
        "usage" => await provider.GetServerUsageAsync(Account(), ct),
        "change-plan" => await provider.ChangePlanAsync(new(server, Service(), Plan(), Options()), ct),
        "list-snapshots" => await provider.ListSnapshotsAsync(Account(), ct),
        "create-snapshot" => await provider.CreateSnapshotAsync(new(server, Service(), Need("name")), ct),
        "restore-snapshot" => await provider.RestoreSnapshotAsync(new(server, Service(), Need("restore-point")), ct),
        "delete-snapshot" => await provider.DeleteSnapshotAsync(new(server, Service(), Need("restore-point")), ct),
        "get-firewall" => await provider.GetFirewallRulesAsync(Account(), ct),
        "set-firewall" => await provider.SetFirewallRulesAsync(new(server, Service(), [.. All("rule").Select(Rule)]), ct),
        _ => throw new ArgumentException("Unknown command. Commands: test-connection, list-plans, list-locations, "
            + "list-images, list-servers, create, start, stop, reboot, suspend, unsuspend, terminate, rebuild, "
            + "reset-password, console, usage, change-plan, list-snapshots, create-snapshot, restore-snapshot, "
            + "delete-snapshot, get-firewall, set-firewall."),
    };
    Console.WriteLine(result);
    // Records print a list as its type name, so the items of a listed value go one per line.
    foreach (string member in new[] { "Value", "Accounts" })
    {
        // The result types are not known here, so reflection reads a public property named Value
        // or Accounts and walks it only when it is enumerable.
        if (result.GetType().GetProperty(member)?.GetValue(result) is IEnumerable items)
            foreach (object item in items)
                Console.WriteLine("  " + (item is VirtualServerLocation location
                    ? $"{location} with plans {string.Join(", ", location.AvailablePlans)}"
                    : item));
    }
}
catch (Exception exception)
{
    Console.WriteLine($"{exception.GetType().Name}: {exception.Message}");
    return 1;
}

return 0;

// "direction:protocol:ports:address", as "inbound:tcp:22:203.0.113.0/24"; an empty ports part is
// every port and an empty address every address. The address is the rest, so IPv6 keeps its colons.
static VirtualServerFirewallRule Rule(string text)
{
    string[] parts = text.Split(':', 4);
    if (parts.Length < 3) throw new ArgumentException($"The rule '{text}' is not direction:protocol:ports:address.");
    string[] ports = parts[2].Split('-', 2);
    // "8000-8100" splits into two parts and gives 8000 and 8100. For "22", Math.Min turns index 1
    // into 0, so both ends are 22. An empty ports part gives null for both, and a non-numeric part
    // throws FormatException.
    int? Port(int index) => parts[2].Length == 0 ? null : int.Parse(ports[Math.Min(index, ports.Length - 1)], CultureInfo.InvariantCulture);
    // Direction and protocol names match without regard to case, and every rule built here is an
    // Accept rule.
    return new VirtualServerFirewallRule(Enum.Parse<VirtualServerFirewallDirection>(parts[0], true),
        VirtualServerFirewallAction.Accept, Enum.Parse<VirtualServerFirewallProtocol>(parts[1], true),
        Port(0), Port(1), parts.Length > 3 && parts[3].Length > 0 ? parts[3] : null, null);
}
