/*
 * Keeps per-service flags and pending actions for the plugin in the plugin store. Each flag is a
 * key whose presence means true: MarkAsync writes or removes it, and the Is/Has readers only test
 * whether a value comes back. Pending actions are stored as text from ToStoreValue and read back
 * through TryParse. ClearAsync removes every key this class writes for a service.
 */
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;

/// <summary>
/// The <see cref="IDigitalOceanServiceState"/> over <see cref="IPluginStore"/>.
/// Each flag is a key per service: present when set, removed when cleared.
/// </summary>
internal sealed class DigitalOceanServiceState : IDigitalOceanServiceState
{
    private readonly IPluginStore _store;

    public DigitalOceanServiceState(IPluginStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Only presence counts here; the stored value itself is never compared.
    /// </summary>
    public async Task<bool> IsSuspendedAsync(int serviceId, CancellationToken ct)
        => await _store.GetAsync(DigitalOceanStoreKeys.Suspended(serviceId), ct) is not null;

    public Task SetSuspendedAsync(int serviceId, bool suspended, CancellationToken ct)
        => MarkAsync(DigitalOceanStoreKeys.Suspended(serviceId), suspended, ct);

    /// <summary>
    /// The awaiting-power-on flag lives under the WasRunning key, so both setter and reader must
    /// use that same key.
    /// </summary>
    public async Task<bool> IsAwaitingPowerOnAsync(int serviceId, CancellationToken ct)
        => await _store.GetAsync(DigitalOceanStoreKeys.WasRunning(serviceId), ct) is not null;

    public Task SetAwaitingPowerOnAsync(int serviceId, bool awaiting, CancellationToken ct)
        => MarkAsync(DigitalOceanStoreKeys.WasRunning(serviceId), awaiting, ct);

    public async Task<bool> HasFirewallAsync(int serviceId, CancellationToken ct)
        => await _store.GetAsync(DigitalOceanStoreKeys.Firewall(serviceId), ct) is not null;

    public Task SetFirewallAsync(int serviceId, bool exists, CancellationToken ct)
        => MarkAsync(DigitalOceanStoreKeys.Firewall(serviceId), exists, ct);

    /// <summary>
    /// A missing key and a value TryParse rejects both come back as null, so callers cannot tell
    /// them apart.
    /// </summary>
    public async Task<DigitalOceanPendingAction?> GetPendingAsync(int serviceId, DigitalOceanPendingKind kind, CancellationToken ct)
        => DigitalOceanPendingAction.TryParse(
            await _store.GetAsync(DigitalOceanStoreKeys.Pending(serviceId, kind), ct) ,
            out var action) ? action : null;

    /// <summary>
    /// The key takes both service and kind, so a snapshot action and a restore action for one
    /// service are held separately.
    /// </summary>
    public Task SetPendingAsync(int serviceId, DigitalOceanPendingKind kind, DigitalOceanPendingAction action, CancellationToken ct)
        => _store.SetAsync(
            DigitalOceanStoreKeys.Pending(serviceId, kind),
            action.ToStoreValue(),
            ct);

    public async Task ClearPendingAsync(int serviceId, DigitalOceanPendingKind kind, CancellationToken ct)
        => await _store.RemoveAsync(DigitalOceanStoreKeys.Pending(serviceId, kind), ct);

    /// <summary>
    /// The removals run one after another; if one throws, the keys after it stay in the store.
    /// </summary>
    public async Task ClearAsync(int serviceId, CancellationToken ct)
    {
        await _store.RemoveAsync(DigitalOceanStoreKeys.Suspended(serviceId), ct);
        await _store.RemoveAsync(DigitalOceanStoreKeys.WasRunning(serviceId), ct);
        await _store.RemoveAsync(DigitalOceanStoreKeys.Firewall(serviceId), ct);
        await ClearPendingAsync(serviceId, DigitalOceanPendingKind.Snapshot, ct);
        await ClearPendingAsync(serviceId, DigitalOceanPendingKind.Restore, ct);
    }

    /// <summary>
    /// Setting writes the shared Marked value and clearing removes the key, which matches the
    /// readers' presence test.
    /// </summary>
    private async Task MarkAsync(string key, bool marked, CancellationToken ct)
    {
        if (marked)
        {
            await _store.SetAsync(key, DigitalOceanStoreKeys.Marked, ct);

            return;
        }

        await _store.RemoveAsync(key, ct);
    }
}
