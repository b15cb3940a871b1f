/*
 * Implements the host's virtual-server capability interfaces for DigitalOcean by sending almost
 * every call through OnAccountAsync. OnAccountAsync builds an endpoint from the call's server
 * connection and a fresh API client, then hands that client to one of five operation objects:
 * power, lifecycle, reads, snapshots or firewalls. All five share one DigitalOceanServiceState
 * over the plugin store, and lifecycle also holds the firewall operations. Settings are read from
 * configuration on each call that needs them, with location and product options layered on for
 * create and plan change. When no endpoint can be built, a preset refusal is returned instead;
 * console sessions skip the account entirely and always report not supported.
 */
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Application;

/// <summary>Provisions servers on DigitalOcean Droplets through the published
/// virtual-server capabilities.</summary>
public sealed class DigitalOceanProvisioningProvider
    : ProvisioningProviderBase,
        IVirtualServerListPlugin,
        IVirtualServerLocationPlugin,
        IVirtualServerSnapshotPlugin,
        IVirtualServerFirewallPlugin
{
    /// <summary>The plugin identifier the host registers handlers under.</summary>
    public const string PluginId = "digitalocean";

    /// <summary>
    /// Host transport kept for the provider's lifetime; OnAccountAsync asks it for a new client on
    /// every call rather than holding one.
    /// </summary>
    private readonly IPanelTransport _transport;
    /// <summary>
    /// Clock shared by the read and snapshot operations and passed into every API client this
    /// provider builds.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly DigitalOceanPowerOperations _power;
    private readonly DigitalOceanLifecycleOperations _lifecycle;
    private readonly DigitalOceanReadOperations _reads;
    private readonly DigitalOceanSnapshotOperations _snapshots;
    private readonly DigitalOceanFirewallOperations _firewalls;

    /// <summary>Initialises the provider over the host transport and store.</summary>
    public DigitalOceanProvisioningProvider(
        IConfiguration configuration,
        ILogger<DigitalOceanProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store)
        : this(configuration, logger, transport, store, TimeProvider.System)
    {
    }

    /// <summary>
    /// The public constructor forwards here with TimeProvider.System; this overload accepts any
    /// clock, which then reaches the reads, the snapshots and every API client.
    /// </summary>
    internal DigitalOceanProvisioningProvider(
        IConfiguration configuration,
        ILogger<DigitalOceanProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _time = time;
        // One state instance wraps the store and goes to all five operation groups, so anything
        // one group records through it is visible to the others.
        var state = new DigitalOceanServiceState(store);
        _power = new DigitalOceanPowerOperations(logger, state);
        // Must stay before the lifecycle construction: lifecycle receives _firewalls, and moving
        // this line after it would pass the field's default null.
        _firewalls = new DigitalOceanFirewallOperations(logger, state);
        _lifecycle = new DigitalOceanLifecycleOperations(logger, state, _firewalls);
        // Reads and snapshots take the clock instead of the logger, unlike the power, firewall and
        // lifecycle groups.
        _reads = new DigitalOceanReadOperations(time, state);
        _snapshots = new DigitalOceanSnapshotOperations(time, state);
    }

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(
        VirtualServerCreateContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<VirtualServerInstance>(), api =>
            _lifecycle.CreateAsync(
                api, context, ReadSettings()?.WithLocation(context.LocationId)?.WithOptions(context.ProductOptions), ct));

    /// <inheritdoc />
    public Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _power.StartAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _power.StopAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _power.RebootAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _power.SuspendAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _power.UnsuspendAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _lifecycle.TerminateAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(
        VirtualServerRebuildContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<VirtualServerRootPassword>(), api =>
            _lifecycle.PasswordNotSupportedAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api =>
            _lifecycle.ChangePlanAsync(api, context, ReadSettings()?.WithOptions(context.ProductOptions), ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelChangePasswordContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<VirtualServerRootPassword>(), api =>
            _lifecycle.PasswordNotSupportedAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(
        PanelAccountContext context, CancellationToken ct) =>
        Task.FromResult(ValueResult<VirtualServerConsole, PanelRefusalReason>.NotSupported());

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<VirtualServerUsage>(), api =>
            _reads.UsageAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<IReadOnlyList<VirtualServerImage>>(),
            api => _reads.ListImagesAsync(api, ct));

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<IReadOnlyList<VirtualServerLocation>>(),
            api => _reads.ListLocationsAsync(api, ct));

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<IReadOnlyList<VirtualServerPlan>>(),
            api => _reads.ListPlansAsync(api, ReadSettings()?.Region, ct));

    /// <inheritdoc />
    public Task<PanelConnectionTestResult> TestServerConnectionAsync(
        PanelTestConnectionContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, PanelConnectionTestResult.Failed(PanelConnectionOutcome.CredentialsInvalid),
            api => _reads.TestConnectionAsync(api, ct));

    /// <inheritdoc />
    public Task<PanelAccountListResult> ListServersAsync(
        PanelListAccountsContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, PanelAccountListResult.Refused(PanelRefusalReason.Unavailable),
            api => _reads.ListServersAsync(api, context.Cursor, ct));

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListSnapshotsAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<IReadOnlyList<VirtualServerRestorePoint>>(),
            api => _snapshots.ListAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> CreateSnapshotAsync(
        VirtualServerRestorePointCreateContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _snapshots.CreateAsync(api, context, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> RestoreSnapshotAsync(
        VirtualServerRestorePointContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _snapshots.RestoreAsync(api, context, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> DeleteSnapshotAsync(
        VirtualServerRestorePointContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _snapshots.DeleteAsync(api, context, ct));

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>> GetFirewallRulesAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<IReadOnlyList<VirtualServerFirewallRule>>(),
            api => _firewalls.GetAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> SetFirewallRulesAsync(
        VirtualServerFirewallContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _firewalls.SetAsync(api, context, ct));

    /// <summary>
    /// Reads six configuration keys on every call, so a configuration change takes effect on the
    /// next request without rebuilding the provider. Callers use null-conditional access on the
    /// result, so a null from Read reaches create and plan change as null settings and reaches
    /// ListPlansAsync as a null region.
    /// </summary>
    private DigitalOceanSettings ReadSettings() => DigitalOceanSettings.Read(
        GetConfig("region"), GetConfig("ipv6"), GetConfig("monitoring"),
        GetConfig("backups"), GetConfig("vpcUuid"), GetConfig("resizeDisk"));

    /// <summary>
    /// Refusal returned by action-style methods when OnAccountAsync cannot build an endpoint; the
    /// reason is always Unavailable.
    /// </summary>
    private static PanelActionResult DeniedAction() =>
        PanelActionResult.Refused(PanelRefusalReason.Unavailable);

    /// <summary>
    /// Typed counterpart of DeniedAction for value-returning methods; the class constraint mirrors
    /// the reference-type results these methods produce, such as instances, passwords and read-only
    /// lists.
    /// </summary>
    private static ValueResult<T, PanelRefusalReason> Denied<T>() where T : class =>
        ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.Unavailable);

    /// <summary>Runs the action against an API bound to the server's
    /// DigitalOcean account, or returns <paramref name="unusable"/> when no
    /// endpoint can be built from the server connection.</summary>
    private Task<TResult> OnAccountAsync<TResult>(
        PanelServerConnection server, TResult unusable,
        Func<IDigitalOceanApi, Task<TResult>> run)
    {
        // Everything needed to reach the account comes from the per-call server connection, so
        // different servers can target different DigitalOcean accounts through the same provider.
        var endpoint = DigitalOceanEndpoint.TryCreate(server);
        // A null endpoint means the connection could not yield one; the check runs before any
        // client exists, so this path makes no network request.
        if (endpoint is null)
        {
            // Returns the caller's preset value as an already completed task. For
            // TestServerConnectionAsync this is a failed test marked CredentialsInvalid, and for
            // ListServersAsync a refused list with reason Unavailable.
            return Task.FromResult(unusable);
        }

        // A new API client is built for each call from a fresh transport client, the endpoint, the
        // default request limits, the shared clock and the base logger. Because of this, no
        // per-account client state carries over from one call to the next.
        var api = new DigitalOceanApiClient(
            _transport.CreateClient(), endpoint, DigitalOceanRequestLimits.Default, _time, Logger);
        // The task from run is returned without awaiting it. An exception thrown synchronously
        // inside run therefore escapes from this method directly, instead of arriving later as a
        // faulted task.
        return run(api);
    }
}
