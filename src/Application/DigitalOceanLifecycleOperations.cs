/*
 * Turns panel requests for a DigitalOcean-backed server into API calls: creating a droplet,
 * deleting it, and moving it to another plan. Creation validates every input locally and checks
 * for an earlier droplet of the same name before any plan or image lookup. Plan changes share a
 * per-service awaiting-power-on marker kept in IDigitalOceanServiceState. The marker is set before
 * a running droplet is powered off and cleared only once it is powered on again, so a repeated
 * call after an interruption still brings the droplet back up. API failures are mapped to panel
 * refusal reasons and returned as results.
 */
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Application;

/// <summary>
/// Creates droplets, tears them down and moves them to other plans. Creation first looks for a
/// droplet of the same service and name, so a retried creation is not done twice.
/// </summary>
internal sealed class DigitalOceanLifecycleOperations
{
    private readonly ILogger _logger;
    /// <summary>
    /// Per-service suspension and awaiting-power-on flags; plan changes read and write them, and
    /// deletion clears them.
    /// </summary>
    private readonly IDigitalOceanServiceState _state;
    private readonly DigitalOceanFirewallOperations _firewalls;

    public DigitalOceanLifecycleOperations(
        ILogger logger, IDigitalOceanServiceState state, DigitalOceanFirewallOperations firewalls)
    {
        _logger = logger;
        _state = state;
        _firewalls = firewalls;
    }

    /// <summary>
    /// Local checks run first, each with its own refusal reason, so a bad name, slug, password,
    /// region or key is refused without touching the API.
    /// </summary>
    public async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        IDigitalOceanApi api, VirtualServerCreateContext context, DigitalOceanSettings settings, CancellationToken ct)
    {
        if (!DigitalOceanNames.IsValid(context.Name)) return Refused(PanelRefusalReason.InvalidInput);
        if (!DigitalOceanSlugs.IsValid(context.Plan.Name)) return Refused(PanelRefusalReason.PackageNotFound);
        if (!DigitalOceanSlugs.IsValid(context.ImageId)) return Refused(PanelRefusalReason.TemplateNotFound);
        if (!DigitalOceanUserData.IsValidPassword(context.RootPassword)) return Refused(PanelRefusalReason.InvalidPassword);

        // A null settings object fails this pattern too, which is why settings.Droplet can be read
        // further down without a null check.
        if (settings?.Region is not { } region || !DigitalOceanSlugs.IsValid(region))
            return Refused(PanelRefusalReason.RefusedByPanel);

        // The key is optional; a null key skips validation and is handed to the user-data builder
        // as it is.
        if (context.SshPublicKey is { } key && !DigitalOceanUserData.IsValidKey(key))
            return Refused(PanelRefusalReason.RefusedByPanel);

        // Looking for an earlier droplet of the same name makes a retried creation return that
        // droplet instead of creating a second one, for example after CreateDropletAsync timed out
        // but had succeeded.
        var earlier = await api.ListServiceDropletsAsync(context.Service.ServiceId, ct);
        if (earlier.Failure is { } earlierFailure) return Refused(DigitalOceanErrors.ToRefusal(earlierFailure));
        var attempt = earlier.Value.FirstOrDefault(droplet => droplet.Name == context.Name);
        if (attempt is not null) return await EarlierAttemptAsync(api, attempt, ct);

        // The plan is looked up in the chosen region, so a size that exists but not there is
        // refused before creation; PackageNotFound is passed as this lookup's own refusal reason.
        if (await api.FindPlanAsync(context.Plan.Name, region, ct) is { Failure: { } planMiss })
            return Refused(DigitalOceanErrors.ToRefusal(planMiss, PanelRefusalReason.PackageNotFound));

        if (await api.FindImageAsync(context.ImageId, ct) is { Failure: { } imageMiss })
            return Refused(DigitalOceanErrors.ToRefusal(imageMiss, PanelRefusalReason.TemplateNotFound));

        var request = new DigitalOceanNewDroplet(
            context.Name, region, context.Plan.Name, context.ImageId, context.Service.ServiceId,
            DigitalOceanUserData.Build(context.RootPassword, context.SshPublicKey), settings.Droplet);

        var created = await api.CreateDropletAsync(request, ct);
        if (created.Failure is { } createFailure)
            return Refused(DigitalOceanErrors.ToRefusal(createFailure));

        _logger.LogInformation("DigitalOcean droplet created for service {ServiceId}.",
            context.Service.ServiceId);
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(Instance(created.Value));
    }

    /// <summary>
    /// A parsable reference deletes by id. A non-empty but unparsable reference is treated as
    /// already done without any API call. An empty reference falls back to a tag lookup, where
    /// NotFound also counts as already done.
    /// </summary>
    public async Task<PanelActionResult> TerminateAsync(
        IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        if (DigitalOceanReferences.TryParse(service.ProvisioningRef, out var id))
            return await DeleteAsync(api, service, id, ct);

        // No id means the droplet was never confirmed, only - possibly - created under our tag.
        if (!string.IsNullOrWhiteSpace(service.ProvisioningRef))
            return PanelActionResult.AlreadyDone();

        var lookup = await DigitalOceanDropletAccess.FindByTagAsync(api, service, ct);
        if (lookup.Failure is { } lookupFailure)
            return lookupFailure == DigitalOceanFailure.NotFound
                ? PanelActionResult.AlreadyDone()
                : PanelActionResult.Refused(DigitalOceanErrors.ToRefusal(lookupFailure));

        return await DeleteAsync(api, service, lookup.Value.Id, ct);
    }

    /// <summary>
    /// The droplet is loaded before the settings check, so a missing droplet is reported through
    /// its own failure rather than as a panel refusal.
    /// </summary>
    public async Task<PanelActionResult> ChangePlanAsync(
        IDigitalOceanApi api, PanelChangePackageContext context, DigitalOceanSettings settings, CancellationToken ct)
    {
        var current = await DigitalOceanDropletAccess.LoadAsync(api, context.Service, ct);
        if (current.Failure is { } loadFailure) return DigitalOceanDropletAccess.ActionFor(loadFailure);

        // The settings say whether a disk may be changed at all; without them nothing about
        // shrinking can be decided.
        if (settings is null) return PanelActionResult.Refused(PanelRefusalReason.RefusedByPanel);

        var droplet = current.Value;
        var serviceId = context.Service.ServiceId;

        if (await _state.IsSuspendedAsync(serviceId, ct))
            return PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended);

        // The marker means an earlier call powered the droplet off and did not finish, so it must
        // be treated as running.
        var awaiting = await _state.IsAwaitingPowerOnAsync(serviceId, ct);
        var onPlan = droplet.SizeSlug == context.Package.Name;
        // Example: the droplet is already on the target plan and no marker is set, so there is
        // nothing to do. With the marker set, the resize is skipped but the droplet is still
        // powered on below.
        if (onPlan && !awaiting) return PanelActionResult.AlreadyDone();

        // Only a real move needs the target plan validated and the disk-size check.
        if (!onPlan) if (await RefuseOrNullAsync(api, droplet, context.Package.Name, ct) is { } refusal) return refusal;

        DigitalOceanDropletAccess.RequireSettled(droplet);
        var running = droplet.Status == DigitalOceanDropletStatus.Active;
        // wasRunning decides both whether the marker is set before the move and whether the
        // droplet is powered on afterwards.
        var wasRunning = running || awaiting;

        if (!onPlan)
        {
            var move = new DigitalOceanPlanMove(
                droplet, serviceId, context.Package.Name,
                settings.ResizeDisk, wasRunning, awaiting);
            if (await MoveAsync(api, move, ct) is { } moveRefusal) return moveRefusal;
            running = false; // the resize left it off again either way
        }

        // If RestoreAsync fails, the marker stays set, so the next call with the same plan reaches
        // this step again.
        if (wasRunning && await RestoreAsync(api, droplet, serviceId, running, ct) is { } restoreRefusal)
            return restoreRefusal;

        _logger.LogInformation("DigitalOcean droplet of service {ServiceId} moved to another plan.", serviceId);
        return PanelActionResult.Done();
    }

    /// <summary>
    /// Any droplet that loads yields NotSupported; load failures are reported first, so a missing
    /// droplet is not mistaken for an unsupported feature.
    /// </summary>
    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> PasswordNotSupportedAsync(
        IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        var current = await DigitalOceanDropletAccess.LoadAsync(api, service, ct);
        return current.Failure is { } failure
            ? DigitalOceanDropletAccess.ValueFor<VirtualServerRootPassword>(failure)
            : ValueResult<VirtualServerRootPassword, PanelRefusalReason>.NotSupported();
    }

    private static ValueResult<VirtualServerInstance, PanelRefusalReason> Refused(PanelRefusalReason reason) =>
        ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(reason);

    private static VirtualServerInstance Instance(DigitalOceanDroplet droplet) =>
        new(droplet.Reference, droplet.Ipv4Address, droplet.Ipv6Address, null);

    /// <summary>
    /// Returns null when the move may go ahead, or the refusal to return.
    /// </summary>
    private static async Task<PanelActionResult?> RefuseOrNullAsync(
        IDigitalOceanApi api, DigitalOceanDroplet droplet, string plan, CancellationToken ct)
    {
        if (!DigitalOceanSlugs.IsValid(plan)) return PanelActionResult.Refused(PanelRefusalReason.PackageNotFound);

        // No region is given here, because the droplet's own region is not part of this check.
        var lookup = await api.FindPlanAsync(plan, null, ct);
        if (lookup.Failure is { } failure)
            return PanelActionResult.Refused(DigitalOceanErrors.ToRefusal(failure, PanelRefusalReason.PackageNotFound));

        // Refuses only when both sizes are known and the target is smaller. Example: a 25 GB plan
        // for a 50 GB droplet is refused, while an equal, larger or unknown size passes.
        return lookup.Value.DiskBytes is { } moving && droplet.DiskBytes is { } current && moving < current
            ? PanelActionResult.Refused(PanelRefusalReason.RefusedByPanel) : null;
    }

    private async Task<PanelActionResult?> MoveAsync(
        IDigitalOceanApi api, DigitalOceanPlanMove move, CancellationToken ct)
    {
        // The marker is written before power-off, so an interruption after power-off still leaves
        // a record that the droplet must be switched back on.
        if (move.WasRunning && !move.Marked)
            await _state.SetAwaitingPowerOnAsync(move.ServiceId, true, ct);

        // The droplet's own view is checked before POST /actions/resize: a runner that stayed
        // on would queue its powering down behind a resize that then refused.
        var off = move.Droplet.Status != DigitalOceanDropletStatus.Active;
        if (!off && await api.PowerOffAsync(move.Droplet.Id, ct) is { Failure: { } offFailure })
            return await RefusedMoveAsync(api, move, off, offFailure, ct);
        // Reached when the droplet was already off or power-off succeeded, so a failed resize
        // knows a power-on is needed.
        off = true;

        // GrowDisk carries settings.ResizeDisk and decides whether the resize also grows the disk.
        return await api.ResizeAsync(move.Droplet.Id, move.Plan, move.GrowDisk, ct) is { Failure: { } failure }
            ? await RefusedMoveAsync(api, move, off, failure, ct) : null;
    }

    /// <summary>
    /// off tells whether this move powered the droplet down. When power-off itself failed, off is
    /// false and no power-on is attempted.
    /// </summary>
    private async Task<PanelActionResult?> RefusedMoveAsync(
        IDigitalOceanApi api, DigitalOceanPlanMove move, bool off,
        DigitalOceanFailure refusal, CancellationToken ct)
    {
        // Nothing was running, so the resize merely left it off - no marker, nothing to restore.
        if (!move.WasRunning) return DigitalOceanDropletAccess.ActionFor(refusal);

        // A resize leaves the droplet off whether or not it refuses, so a runner cannot be
        // handed back still switched off, and the marker must not outlive a move that failed.
        if (off && await api.PowerOnAsync(move.Droplet.Id, ct) is { Failure: { } onFailure })
            return DigitalOceanDropletAccess.ActionFor(onFailure);

        await _state.SetAwaitingPowerOnAsync(move.ServiceId, false, ct);
        return DigitalOceanDropletAccess.ActionFor(refusal);
    }

    /// <summary>
    /// Powers on only when the droplet is not already running, then clears the marker. A failed
    /// power-on returns early and leaves the marker in place.
    /// </summary>
    private async Task<PanelActionResult?> RestoreAsync(
        IDigitalOceanApi api, DigitalOceanDroplet droplet, int serviceId, bool running, CancellationToken ct)
    {
        if (!running && await api.PowerOnAsync(droplet.Id, ct) is { Failure: { } onFailure })
            return DigitalOceanDropletAccess.ActionFor(onFailure);

        await _state.SetAwaitingPowerOnAsync(serviceId, false, ct);
        return null;
    }

    private async Task<PanelActionResult> DeleteAsync(
        IDigitalOceanApi api, PanelService service, long id, CancellationToken ct)
    {
        var deleted = await api.DeleteDropletAsync(id, ct);
        // NotFound counts as already deleted, but firewalls are still released and state cleared,
        // so a retry after a partial teardown finishes the cleanup.
        if (deleted.Failure == DigitalOceanFailure.NotFound)
        {
            await _firewalls.ReleaseAsync(api, service.ServiceId, ct);
            await _state.ClearAsync(service.ServiceId, ct);
            return PanelActionResult.AlreadyDone();
        }
        // Any other failure leaves firewalls and state untouched, so the service can be terminated
        // again.
        if (deleted.Failure is { } failure) return PanelActionResult.Refused(DigitalOceanErrors.ToRefusal(failure));

        await _firewalls.ReleaseAsync(api, service.ServiceId, ct);
        await _state.ClearAsync(service.ServiceId, ct);
        _logger.LogInformation("DigitalOcean droplet of service {ServiceId} deleted.", service.ServiceId);
        return PanelActionResult.Done();
    }

    private static async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> EarlierAttemptAsync(
        IDigitalOceanApi api, DigitalOceanDroplet earlier, CancellationToken ct)
    {
        var droplet = earlier;
        // Only a droplet still in New status is waited on; every other status is returned as
        // listed, and the result is always AlreadyDone.
        if (droplet.Status == DigitalOceanDropletStatus.New)
        {
            var settled = await api.WaitUntilCreatedAsync(droplet.Id, ct);
            if (settled.Failure is { } settleFailure) return Refused(DigitalOceanErrors.ToRefusal(settleFailure));
            droplet = settled.Value;
        }
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.AlreadyDone(Instance(droplet));
    }
}
