/*
 * This interface keeps per-service flags that the droplet cannot hold: suspension, a power-on
 * still owed, and whether a firewall was made. It also keeps pending actions in one slot per
 * DigitalOceanPendingKind, all keyed by the panel's service id. ClearAsync drops everything
 * recorded for a service at once.
 */
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;

/// <summary>What the plugin records of a service between calls, where the droplet itself keeps no such record.</summary>
internal interface IDigitalOceanServiceState
{
    Task<bool> IsSuspendedAsync(int serviceId, CancellationToken ct);

    Task SetSuspendedAsync(int serviceId, bool suspended, CancellationToken ct);

    Task<bool> IsAwaitingPowerOnAsync(int serviceId, CancellationToken ct);

    Task SetAwaitingPowerOnAsync(int serviceId, bool awaiting, CancellationToken ct);

    Task<bool> HasFirewallAsync(int serviceId, CancellationToken ct);

    Task SetFirewallAsync(int serviceId, bool exists, CancellationToken ct);

    /// <summary>
    /// Gives null when nothing is recorded for that kind.
    /// </summary>
    Task<DigitalOceanPendingAction?> GetPendingAsync(int serviceId, DigitalOceanPendingKind kind, CancellationToken ct);

    Task SetPendingAsync(int serviceId, DigitalOceanPendingKind kind, DigitalOceanPendingAction action, CancellationToken ct);

    Task ClearPendingAsync(int serviceId, DigitalOceanPendingKind kind, CancellationToken ct);

    Task ClearAsync(int serviceId, CancellationToken ct);
}
