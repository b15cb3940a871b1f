/*
 * Reads, sets and removes the DigitalOcean firewall that belongs to one service's droplet, and
 * turns API failures into panel refusals. A firewall counts as the service's own when it has the
 * name derived from the service and lists the droplet's id; FindOwnAsync does this lookup for both
 * GetAsync and SetAsync. SetAsync compares the wanted rules with what exists and then creates,
 * replaces, deletes or does nothing, recording in the shared service state whether a firewall
 * exists. ReleaseAsync checks that flag first and, when it is set, deletes every firewall with the
 * service's name without checking droplets.
 */
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Application;

/// <summary>The droplet's firewall: tied to the droplet, named after the service.</summary>
internal sealed class DigitalOceanFirewallOperations
{
    private readonly ILogger _logger;
    /// <summary>
    /// Per-service flag saying whether a firewall was created; the create, delete and forget paths
    /// write it, and ReleaseAsync reads it.
    /// </summary>
    private readonly IDigitalOceanServiceState _state;

    public DigitalOceanFirewallOperations(ILogger logger, IDigitalOceanServiceState state)
    {
        _logger = logger;
        _state = state;
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>> GetAsync(
        IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        var droplet = await DigitalOceanDropletAccess.LoadAsync(api, service, ct);
        if (droplet.Failure is { } dropletFailed)
        {
            return DigitalOceanDropletAccess.ValueFor<IReadOnlyList<VirtualServerFirewallRule>>(dropletFailed);
        }

        var firewall = await FindOwnAsync(api, service.ServiceId, droplet.Value.Id, ct);
        // For reading, having no firewall of its own is not an error: the service simply has no
        // rules, so an empty list is returned.
        if (firewall.Failure is DigitalOceanFailure.NotFound)
        {
            return ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>.Done([]);
        }

        if (firewall.Failure is { } failed)
        {
            return ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>.Refused(
                DigitalOceanErrors.ToRefusal(failed));
        }

        // A null Rules throws an invalid-answer exception instead of being reported as an empty
        // rule list.
        return ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>.Done(
            DigitalOceanFirewallRules.ToHost(firewall.Value.Rules
                ?? throw new DigitalOceanApiException(DigitalOceanApiFailureKind.InvalidAnswer,
                    "the firewall holds a rule the plugin cannot describe")));
    }

    public async Task<PanelActionResult> SetAsync(
        IDigitalOceanApi api, VirtualServerFirewallContext context, CancellationToken ct)
    {
        // Rules are converted before any API call, so an unconvertible list is refused as an
        // invalid command without loading the droplet.
        if (!DigitalOceanFirewallRules.TryBuild(context.Rules, out var wanted))
        {
            return PanelActionResult.Refused(PanelRefusalReason.InvalidCommand);
        }

        var loaded = await DigitalOceanDropletAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } dropletFailed)
        {
            return DigitalOceanDropletAccess.ActionFor(dropletFailed);
        }

        var serviceId = context.Service.ServiceId;
        var droplet = loaded.Value;
        var firewall = await FindOwnAsync(api, serviceId, droplet.Id, ct);
        // Any lookup failure other than not-found ends the call here; a not-found failure falls
        // through to the next branch.
        if (firewall.Failure is { } missing && missing is not DigitalOceanFailure.NotFound)
        {
            return PanelActionResult.Refused(DigitalOceanErrors.ToRefusal(missing));
        }
        // Only a not-found failure reaches this point. With no firewall and no wanted rules,
        // nothing is created and only the state flag is cleared; otherwise a new firewall is
        // created.
        if (firewall.Failure is not null)
        {
            return wanted.IsEmpty
                ? await ForgetAsync(serviceId, ct)
                : await CreateAsync(api, serviceId, droplet.Id, wanted, ct);
        }

        var own = firewall.Value;
        if (wanted.IsEmpty)
        {
            return await DeleteOwnAsync(api, own, serviceId, ct);
        }
        // When the existing firewall's Rules is null, it never counts as equal, so it is replaced
        // with the wanted set.
        if (own.Rules is not null && own.Rules.IsSameAs(wanted))
        {
            return PanelActionResult.AlreadyDone();
        }

        // The replace keeps the firewall's id and name and binds it to this droplet; the state
        // flag is left alone because a firewall still exists.
        var replaced = await api.ReplaceFirewallAsync(own.Id, own.Name, droplet.Id, wanted, ct);
        return replaced.Failure is { } replaceFailed
            ? PanelActionResult.Refused(DigitalOceanErrors.ToRefusal(replaceFailed))
            : PanelActionResult.Done();
    }

    public async Task ReleaseAsync(IDigitalOceanApi api, int serviceId, CancellationToken ct)
    {
        if (!await _state.HasFirewallAsync(serviceId, ct))
        {
            return;
        }

        var firewalls = await api.FindFirewallsAsync(DigitalOceanFirewallNames.ForService(serviceId), ct);
        DigitalOceanFailure? failure = firewalls.Failure;
        // When the search fails, failure is already set and the loop runs over nothing, so no
        // delete is tried and the warning fires unless the failure was not-found.
        foreach (var firewall in firewalls.Failure is null ? firewalls.Value : [])
        {
            // Each firewall is deleted even after a failed delete; a failure other than not-found
            // outranks a missing firewall, so it is still logged.
            var deleteFailure = (await api.DeleteFirewallAsync(firewall.Id, ct)).Failure;
            // Example: the first delete gives NotFound, so failure becomes NotFound; the second
            // gives some other failure X, so failure becomes X; the third succeeds, and failure
            // stays X because X is neither null nor NotFound.
            if (failure is null or DigitalOceanFailure.NotFound) failure = deleteFailure ?? failure;
        }
        // ReleaseAsync only logs; it never changes the state flag and never reports a failure to
        // its caller.
        if (failure is not null and not DigitalOceanFailure.NotFound)
        {
            _logger.LogWarning("DigitalOcean firewall of service {ServiceId} was not deleted.", serviceId);
        }
    }

    private static async Task<DigitalOceanResult<DigitalOceanFirewall>> FindOwnAsync(
        IDigitalOceanApi api, int serviceId, long dropletId, CancellationToken ct)
    {
        var firewalls = await api.FindFirewallsAsync(DigitalOceanFirewallNames.ForService(serviceId), ct);
        if (firewalls.Failure is { } failed)
        {
            return DigitalOceanResult<DigitalOceanFirewall>.Fail(failed);
        }
        // If several firewalls have the name, the first one that lists this droplet is taken, and
        // firewalls bound only to other droplets are ignored.
        var own = firewalls.Value.FirstOrDefault(firewall => firewall.DropletIds.Contains(dropletId));
        return own is not null
            ? DigitalOceanResult<DigitalOceanFirewall>.Accept(own)
            : DigitalOceanResult<DigitalOceanFirewall>.Fail(DigitalOceanFailure.NotFound);
    }

    /// <summary>
    /// Clears the flag without any API call, for the case where there is neither a firewall nor any
    /// wanted rules.
    /// </summary>
    private async Task<PanelActionResult> ForgetAsync(int serviceId, CancellationToken ct)
    {
        await _state.SetFirewallAsync(serviceId, false, ct);
        return PanelActionResult.AlreadyDone();
    }

    private async Task<PanelActionResult> CreateAsync(
        IDigitalOceanApi api, int serviceId, long dropletId, DigitalOceanFirewallRuleSet rules, CancellationToken ct)
    {
        var created = await api.CreateFirewallAsync(DigitalOceanFirewallNames.ForService(serviceId), dropletId, rules, ct);
        if (created.Failure is { } failed)
        {
            return PanelActionResult.Refused(DigitalOceanErrors.ToRefusal(failed));
        }
        // The flag is set only after the API confirms the creation, so a failed create leaves the
        // state untouched.
        await _state.SetFirewallAsync(serviceId, true, ct);
        return PanelActionResult.Done();
    }

    private async Task<PanelActionResult> DeleteOwnAsync(
        IDigitalOceanApi api, DigitalOceanFirewall firewall, int serviceId, CancellationToken ct)
    {
        var deleted = await api.DeleteFirewallAsync(firewall.Id, ct);
        // A not-found delete means the firewall is already gone; the flag is still cleared and the
        // result is AlreadyDone rather than Done.
        if (deleted.Failure is { } failed and not DigitalOceanFailure.NotFound)
        {
            return PanelActionResult.Refused(DigitalOceanErrors.ToRefusal(failed));
        }
        await _state.SetFirewallAsync(serviceId, false, ct);
        return deleted.Failure is null ? PanelActionResult.Done() : PanelActionResult.AlreadyDone();
    }
}
