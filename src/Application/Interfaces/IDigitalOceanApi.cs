/*
 * These are the droplet, catalogue, snapshot and firewall operations the plugin needs, each
 * wrapping its answer in a DigitalOceanResult. Droplets are addressed by long id, panel services
 * by int id, and firewalls by string id and by name. Long-running snapshot and rebuild work comes
 * back as a DigitalOceanStartedAction, whose id is then checked through GetActionStateAsync.
 * Unlike the other calls, GetActionStateAsync returns its state directly, not a result. Several
 * calls return lists where one item is usually wanted, so callers decide what zero or several
 * matches mean.
 */
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;

/// <summary>The DigitalOcean API as the operations use it, bound to the credentials of one server connection.</summary>
internal interface IDigitalOceanApi
{
    Task<DigitalOceanResult<DigitalOceanDroplet>> GetDropletAsync(long id, CancellationToken ct);

    /// <summary>
    /// Droplets are looked up by the panel's service id, not by a stored droplet id. A list comes
    /// back, so none or several may match.
    /// </summary>
    Task<DigitalOceanResult<IReadOnlyList<DigitalOceanDroplet>>> ListServiceDropletsAsync(int serviceId, CancellationToken ct);

    Task<DigitalOceanResult<DigitalOceanPage<DigitalOceanDroplet>>> ListDropletsAsync(int page, int perPage, CancellationToken ct);

    Task<DigitalOceanResult<IReadOnlyList<VirtualServerPlan>>> ListPlansAsync(string? region, CancellationToken ct);

    Task<DigitalOceanResult<IReadOnlyList<VirtualServerLocation>>> ListLocationsAsync(CancellationToken ct);

    Task<DigitalOceanResult<VirtualServerPlan>> FindPlanAsync(string slug, string? region, CancellationToken ct);

    Task<DigitalOceanResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct);

    Task<DigitalOceanResult<VirtualServerImage>> FindImageAsync(string slug, CancellationToken ct);

    Task<DigitalOceanResult<DigitalOceanDroplet>> CreateDropletAsync(DigitalOceanNewDroplet droplet, CancellationToken ct);

    Task<DigitalOceanResult<DigitalOceanDroplet>> WaitUntilCreatedAsync(long id, CancellationToken ct);

    Task<DigitalOceanResult> PowerOnAsync(long id, CancellationToken ct);

    Task<DigitalOceanResult> PowerOffAsync(long id, CancellationToken ct);

    Task<DigitalOceanResult> RebootAsync(long id, CancellationToken ct);

    Task<DigitalOceanResult> DeleteDropletAsync(long id, CancellationToken ct);

    Task<DigitalOceanResult<DigitalOceanReadings>> ReadReadingsAsync(long id, CancellationToken ct);

    Task<DigitalOceanResult> ResizeAsync(long id, string sizeSlug, bool growDisk, CancellationToken ct);

    Task<DigitalOceanResult<IReadOnlyList<DigitalOceanSnapshot>>> ListSnapshotsAsync(long id, CancellationToken ct);

    Task<DigitalOceanResult<DigitalOceanStartedAction>> StartSnapshotAsync(long id, string name, CancellationToken ct);

    Task<DigitalOceanResult<DigitalOceanStartedAction>> StartRebuildAsync(long id, long snapshotId, CancellationToken ct);

    Task<DigitalOceanResult<IReadOnlyList<DigitalOceanStartedAction>>> ListRebuildsAsync(long id, DateTimeOffset since, CancellationToken ct);

    Task<DigitalOceanResult> DeleteSnapshotAsync(long snapshotId, CancellationToken ct);

    Task<DigitalOceanActionState> GetActionStateAsync(long actionId, CancellationToken ct);

    Task<DigitalOceanResult<IReadOnlyList<DigitalOceanFirewall>>> FindFirewallsAsync(string name, CancellationToken ct);

    Task<DigitalOceanResult> CreateFirewallAsync(string name, long dropletId, DigitalOceanFirewallRuleSet rules, CancellationToken ct);

    /// <summary>
    /// Replacing needs the firewall's string id, which FindFirewallsAsync supplies; creating takes
    /// only the name.
    /// </summary>
    Task<DigitalOceanResult> ReplaceFirewallAsync(string id, string name, long dropletId, DigitalOceanFirewallRuleSet rules, CancellationToken ct);

    Task<DigitalOceanResult> DeleteFirewallAsync(string id, CancellationToken ct);
}
