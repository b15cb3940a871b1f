using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Application;

/// <summary>The way an operation reaches the droplet of a service, and the way the failure of a request is reported to the panel, which are the same whatever the operation asks of the droplet.</summary>
internal static class DigitalOceanDropletAccess
{
    /// <summary>The droplet by the id the panel kept, and by its tag when the panel kept no id, which is what gives a droplet back to its service when the panel's record of it is gone.</summary>
    public static async Task<DigitalOceanResult<DigitalOceanDroplet>> LoadAsync(IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        // A stored id that parses is used as it is, and the tag is never consulted.
        if (DigitalOceanReferences.TryParse(service.ProvisioningRef, out var dropletId))
        {
            return await api.GetDropletAsync(dropletId, ct);
        }

        // The tag is searched only when no id was kept. A kept id that does not parse is reported
        // as not found.
        return string.IsNullOrWhiteSpace(service.ProvisioningRef) ? await FindByTagAsync(api, service, ct) : DigitalOceanResult<DigitalOceanDroplet>.Fail(DigitalOceanFailure.NotFound);
    }

    /// <summary>The droplet the account carries the tag of the service on, the only link left between the service and its droplet when the panel's copy of the id is gone.</summary>
    public static async Task<DigitalOceanResult<DigitalOceanDroplet>> FindByTagAsync(IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        var listed = await api.ListServiceDropletsAsync(service.ServiceId, ct);
        // A failed listing is passed on unchanged rather than read as no droplet.
        if (listed.Failure is { } failure)
        {
            return DigitalOceanResult<DigitalOceanDroplet>.Fail(failure);
        }

        // Two or more tagged droplets cannot be told apart, so none is picked and the answer is
        // treated as invalid.
        return listed.Value.Count switch
        {
            0 => DigitalOceanResult<DigitalOceanDroplet>.Fail(DigitalOceanFailure.NotFound),
            1 => DigitalOceanResult<DigitalOceanDroplet>.Accept(listed.Value[0]),
            _ => throw new DigitalOceanApiException(DigitalOceanApiFailureKind.InvalidAnswer, "more than one droplet carries the tag of the service"),
        };
    }

    /// <summary>The module answer of a request that reached DigitalOcean and was refused by it.</summary>
    public static PanelActionResult ActionFor(DigitalOceanFailure failure)
    {
        // Not found keeps its own panel answer; every other failure becomes a refusal with its
        // reason.
        return failure == DigitalOceanFailure.NotFound ? PanelActionResult.NotFound() : PanelActionResult.Refused(DigitalOceanErrors.ToRefusal(failure));
    }

    /// <summary>The module answer of the part that did not reach DigitalOcean, or <paramref name="onSuccess" /> when it did.</summary>
    public static PanelActionResult ActionFor(DigitalOceanResult result, PanelActionResult onSuccess)
    {
        return result.Failure is { } failure ? ActionFor(failure) : onSuccess;
    }

    /// <summary>The answer refused by the part that did not reach DigitalOcean, in the shape a query answers.</summary>
    public static ValueResult<T, PanelRefusalReason> ValueFor<T>(DigitalOceanFailure failure)
        where T : class
    {
        // The same mapping as ActionFor, for queries that answer with a value.
        return failure == DigitalOceanFailure.NotFound ? ValueResult<T, PanelRefusalReason>.NotFound() : ValueResult<T, PanelRefusalReason>.Refused(DigitalOceanErrors.ToRefusal(failure));
    }

    /// <summary>Throws when the droplet is locked or is neither running nor powered off, so the panel does not issue an action on top of one in progress.</summary>
    public static void RequireSettled(DigitalOceanDroplet droplet)
    {
        // Both the lock and the status are checked, so a droplet must be unlocked and either
        // active or off.
        if (droplet.Locked || droplet.Status is not (DigitalOceanDropletStatus.Active or DigitalOceanDropletStatus.Off))
        {
            throw new DigitalOceanApiException(DigitalOceanApiFailureKind.Busy, "the droplet is changing state or its state is unknown");
        }
    }
}
