using System.Globalization;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Application;

/// <summary>
/// The droplet's snapshots: listed, taken, restored and deleted. A snapshot or a restore is not
/// waited out; its action is kept under the service, so a retry while it runs is not done twice.
/// </summary>
internal sealed class DigitalOceanSnapshotOperations
{
    private readonly TimeProvider _time;
    private readonly IDigitalOceanServiceState _state;

    public DigitalOceanSnapshotOperations(TimeProvider time, IDigitalOceanServiceState state)
    {
        _time = time;
        _state = state;
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListAsync(
        IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        var droplet = await DigitalOceanDropletAccess.LoadAsync(api, service, ct);
        if (droplet.Failure is { } dropletFailed)
        {
            return DigitalOceanDropletAccess.ValueFor<IReadOnlyList<VirtualServerRestorePoint>>(dropletFailed);
        }

        var snapshots = await api.ListSnapshotsAsync(droplet.Value.Id, ct);
        if (snapshots.Failure is { } failed)
        {
            return DigitalOceanDropletAccess.ValueFor<IReadOnlyList<VirtualServerRestorePoint>>(failed);
        }

        return ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>.Done(
            snapshots.Value.Select(snapshot => new VirtualServerRestorePoint(
                snapshot.Id.ToString(CultureInfo.InvariantCulture), snapshot.Name, snapshot.CreatedAt, snapshot.SizeBytes))
            .ToList());
    }

    public async Task<PanelActionResult> CreateAsync(
        IDigitalOceanApi api, VirtualServerRestorePointCreateContext context, CancellationToken ct)
    {
        // The name is checked before any API call, so a bad name costs no request.
        if (!DigitalOceanSnapshotNames.IsValid(context.Name))
        {
            return PanelActionResult.Refused(PanelRefusalReason.InvalidInput);
        }

        var loaded = await DigitalOceanDropletAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return DigitalOceanDropletAccess.ActionFor(failure);
        }

        var droplet = loaded.Value;
        var serviceId = context.Service.ServiceId;
        if (await IsRunningAsync(api, serviceId, DigitalOceanPendingKind.Snapshot, droplet, ct))
        {
            return PanelActionResult.AlreadyDone();
        }

        var snapshots = await api.ListSnapshotsAsync(droplet.Id, ct);
        if (snapshots.Failure is { } listFailed)
        {
            return DigitalOceanDropletAccess.ActionFor(listFailed);
        }

        // A snapshot of the same name is taken to be the one an earlier attempt asked for.
        if (snapshots.Value.Any(snapshot => snapshot.Name == context.Name))
        {
            return PanelActionResult.AlreadyDone();
        }

        var started = await api.StartSnapshotAsync(droplet.Id, context.Name, ct);
        if (started.Failure is { } startFailed)
        {
            return DigitalOceanDropletAccess.ActionFor(startFailed);
        }

        await _state.SetPendingAsync(
            serviceId, DigitalOceanPendingKind.Snapshot, DigitalOceanPendingAction.For(started.Value.Id, droplet.Name), ct);
        return PanelActionResult.Done();
    }

    public async Task<PanelActionResult> RestoreAsync(
        IDigitalOceanApi api, VirtualServerRestorePointContext context, CancellationToken ct)
    {
        var loaded = await DigitalOceanDropletAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return DigitalOceanDropletAccess.ActionFor(failure);
        }

        var droplet = loaded.Value;
        var serviceId = context.Service.ServiceId;
        var snapshots = await api.ListSnapshotsAsync(droplet.Id, ct);
        if (snapshots.Failure is { } snapshotsFailed)
        {
            return DigitalOceanDropletAccess.ActionFor(snapshotsFailed);
        }

        if (OwnSnapshot(snapshots.Value, context.RestorePointId) is not { } snapshotId)
        {
            return PanelActionResult.NotFound();
        }

        // Refused as start refuses it, since a rebuild boots the droplet.
        if (await _state.IsSuspendedAsync(serviceId, ct))
        {
            return PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended);
        }

        // The kept record is read before the droplet's own state, because the rebuild it names
        // keeps the droplet locked while it runs.
        var pending = await _state.GetPendingAsync(serviceId, DigitalOceanPendingKind.Restore, ct);
        if (pending is { HasAction: false, Since: { } since } && pending.IsFor(droplet.Name))
        {
            // Only the intent was kept, so the rebuild may or may not have started before the
            // earlier attempt stopped: the droplet's actions tell, and no rebuild is started twice.
            // One that errored restored nothing, so it counts as none and a new one is started.
            var rebuilds = await api.ListRebuildsAsync(droplet.Id, since, ct);
            if (rebuilds.Failure is { } listFailed)
            {
                return DigitalOceanDropletAccess.ActionFor(listFailed);
            }

            if (rebuilds.Value.FirstOrDefault(action => action.State != DigitalOceanActionState.Errored) is { } rebuild)
            {
                await KeepAsync(serviceId, rebuild, droplet.Name, ct);
                return PanelActionResult.AlreadyDone();
            }
        }
        else if (await IsRunningAsync(api, serviceId, DigitalOceanPendingKind.Restore, droplet, ct))
        {
            return PanelActionResult.AlreadyDone();
        }

        DigitalOceanDropletAccess.RequireSettled(droplet);
        // The intent is kept before the request, so a retry after a lost answer finds it.
        await _state.SetPendingAsync(
            serviceId, DigitalOceanPendingKind.Restore, DigitalOceanPendingAction.Intent(droplet.Name, _time.GetUtcNow()), ct);
        var started = await api.StartRebuildAsync(droplet.Id, snapshotId, ct);
        if (started.Failure is { } startFailed)
        {
            // A refused request started nothing, so no intent is left for a retry to look for.
            await _state.ClearPendingAsync(serviceId, DigitalOceanPendingKind.Restore, ct);
            return DigitalOceanDropletAccess.ActionFor(startFailed);
        }

        await KeepAsync(serviceId, started.Value, droplet.Name, ct);
        return PanelActionResult.Done();
    }

    public async Task<PanelActionResult> DeleteAsync(
        IDigitalOceanApi api, VirtualServerRestorePointContext context, CancellationToken ct)
    {
        var loaded = await DigitalOceanDropletAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return DigitalOceanDropletAccess.ActionFor(failure);
        }

        var snapshots = await api.ListSnapshotsAsync(loaded.Value.Id, ct);
        if (snapshots.Failure is { } snapshotsFailed)
        {
            return DigitalOceanDropletAccess.ActionFor(snapshotsFailed);
        }

        // Only a snapshot of this droplet may be deleted, so one service cannot reach another's.
        if (OwnSnapshot(snapshots.Value, context.RestorePointId) is not { } snapshotId)
        {
            return PanelActionResult.NotFound();
        }

        var deleted = await api.DeleteSnapshotAsync(snapshotId, ct);
        return deleted.Failure is DigitalOceanFailure.NotFound
            ? PanelActionResult.AlreadyDone()
            : DigitalOceanDropletAccess.ActionFor(deleted, PanelActionResult.Done());
    }

    /// <summary>The id of the droplet's snapshot the restore point names, or none when it names none of them.</summary>
    private static long? OwnSnapshot(IReadOnlyList<DigitalOceanSnapshot> snapshots, string restorePointId) =>
        DigitalOceanReferences.TryParse(restorePointId, out var id) && snapshots.Any(snapshot => snapshot.Id == id)
            ? id
            : null;

    /// <summary>
    /// Whether the kept action of that kind is this droplet's and still running. A kept record
    /// that has ended, or that belongs to another droplet, is cleared.
    /// </summary>
    private async Task<bool> IsRunningAsync(
        IDigitalOceanApi api, int serviceId, DigitalOceanPendingKind kind, DigitalOceanDroplet droplet, CancellationToken ct)
    {
        var pending = await _state.GetPendingAsync(serviceId, kind, ct);
        if (pending is null)
        {
            return false;
        }

        if (pending.HasAction && pending.IsFor(droplet.Name)
            && await api.GetActionStateAsync(pending.ActionId, ct) == DigitalOceanActionState.InProgress)
        {
            return true;
        }

        await _state.ClearPendingAsync(serviceId, kind, ct);
        return false;
    }

    /// <summary>Keeps a rebuild while it runs, in place of the intent; one that has ended leaves nothing kept.</summary>
    private Task KeepAsync(int serviceId, DigitalOceanStartedAction rebuild, string dropletName, CancellationToken ct) =>
        rebuild.State == DigitalOceanActionState.InProgress
            ? _state.SetPendingAsync(
                serviceId, DigitalOceanPendingKind.Restore, DigitalOceanPendingAction.For(rebuild.Id, dropletName), ct)
            : _state.ClearPendingAsync(serviceId, DigitalOceanPendingKind.Restore, ct);
}
