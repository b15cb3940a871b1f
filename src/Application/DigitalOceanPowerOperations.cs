using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Application;

/// <summary>
/// The DigitalOcean panel's power and suspension transitions.
/// </summary>
/// <remarks>
/// Each transition reads the droplet through <see cref="DigitalOceanDropletAccess" />, attempts it, and maps the result into a single
/// <see cref="PanelActionResult" />. The per-service suspension record (<see cref="IDigitalOceanServiceState" />) avoids a redundant
/// API call and a redundant success on a repeat suspend.
/// </remarks>
internal sealed class DigitalOceanPowerOperations
{
    private readonly ILogger _logger;
    private readonly IDigitalOceanServiceState _state;

    /// <param name="logger">The backend's logger.</param>
    /// <param name="state">The per-service suspension record.</param>
    public DigitalOceanPowerOperations(ILogger logger, IDigitalOceanServiceState state)
    {
        this._logger = logger;
        this._state  = state;
    }

    /// <summary>Powers the droplet on.</summary>
    /// <param name="api">The API client for this service's credentials.</param>
    /// <param name="service">The provisioned service.</param>
    /// <param name="ct">Cancels the wait.</param>
    /// <returns>The panel action outcome.</returns>
    public async Task<PanelActionResult> StartAsync(IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await DigitalOceanDropletAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return DigitalOceanDropletAccess.ActionFor(failure);
        }

        // Value is taken to be present whenever Failure is null.
        DigitalOceanDroplet droplet = loaded.Value;
        // Checked after a failed load is reported but before the status check, so a suspended
        // service is refused even when its droplet is already running.
        if (await this._state.IsSuspendedAsync(service.ServiceId, ct))
        {
            return PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended);
        }

        if (droplet.Status == DigitalOceanDropletStatus.Active)
        {
            return PanelActionResult.AlreadyDone();
        }

        DigitalOceanDropletAccess.RequireSettled(droplet);
        DigitalOceanResult result = await api.PowerOnAsync(droplet.Id, ct);
        if (result.Failure is null)
        {
            // Logged only when the call reported no failure; a failed call is still mapped into
            // the returned outcome.
            this._logger.LogInformation("DigitalOcean droplet of service {ServiceId} powered on.", service.ServiceId);
        }

        return DigitalOceanDropletAccess.ActionFor(result, PanelActionResult.Done());
    }

    /// <summary>Powers the droplet off.</summary>
    /// <param name="api">The API client for this service's credentials.</param>
    /// <param name="service">The provisioned service.</param>
    /// <param name="ct">Cancels the wait.</param>
    /// <returns>The panel action outcome.</returns>
    public async Task<PanelActionResult> StopAsync(IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await DigitalOceanDropletAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return DigitalOceanDropletAccess.ActionFor(failure);
        }

        DigitalOceanDroplet droplet = loaded.Value;
        // Stop has no suspension check: powering off stays allowed while suspended.
        if (droplet.Status == DigitalOceanDropletStatus.Off)
        {
            return PanelActionResult.AlreadyDone();
        }

        DigitalOceanDropletAccess.RequireSettled(droplet);
        DigitalOceanResult result = await api.PowerOffAsync(droplet.Id, ct);
        if (result.Failure is null)
        {
            this._logger.LogInformation("DigitalOcean droplet of service {ServiceId} powered off.", service.ServiceId);
        }

        return DigitalOceanDropletAccess.ActionFor(result, PanelActionResult.Done());
    }

    /// <summary>Reboots the droplet.</summary>
    /// <param name="api">The API client for this service's credentials.</param>
    /// <param name="service">The provisioned service.</param>
    /// <param name="ct">Cancels the wait.</param>
    /// <returns>The panel action outcome.</returns>
    public async Task<PanelActionResult> RebootAsync(IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await DigitalOceanDropletAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return DigitalOceanDropletAccess.ActionFor(failure);
        }

        DigitalOceanDroplet droplet = loaded.Value;
        // Suspension is refused before the droplet's state is looked at, so a suspended service
        // gets ServiceSuspended rather than GuestNotRunning.
        if (await this._state.IsSuspendedAsync(service.ServiceId, ct))
        {
            return PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended);
        }

        DigitalOceanDropletAccess.RequireSettled(droplet);
        // A droplet that is off is refused instead of being rebooted, which would otherwise start
        // it.
        if (droplet.Status == DigitalOceanDropletStatus.Off)
        {
            return PanelActionResult.Refused(PanelRefusalReason.GuestNotRunning);
        }

        DigitalOceanResult result = await api.RebootAsync(droplet.Id, ct);
        if (result.Failure is null)
        {
            this._logger.LogInformation("DigitalOcean droplet of service {ServiceId} rebooted.", service.ServiceId);
        }

        return DigitalOceanDropletAccess.ActionFor(result, PanelActionResult.Done());
    }

    /// <summary>
    /// Records the service as suspended and — if the droplet is powered on — powers it off.
    /// </summary>
    /// <param name="api">The API client for this service's credentials.</param>
    /// <param name="service">The provisioned service.</param>
    /// <param name="ct">Cancels the wait.</param>
    /// <returns>The panel action outcome.</returns>
    public async Task<PanelActionResult> SuspendAsync(IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await DigitalOceanDropletAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return DigitalOceanDropletAccess.ActionFor(failure);
        }

        DigitalOceanDroplet droplet = loaded.Value;
        DigitalOceanDropletAccess.RequireSettled(droplet);

        var changed = false;
        if (!await this._state.IsSuspendedAsync(service.ServiceId, ct))
        {
            // The record is written before the power-off, so if the power-off then fails the
            // service stays recorded as suspended and the failure is returned. A retry finds the
            // record set but still powers off an Active droplet, so it reports Done.
            await this._state.SetSuspendedAsync(service.ServiceId, suspended: true, ct);
            changed = true;
        }

        // Only an Active droplet is powered off; any other status is left as it is.
        if (droplet.Status == DigitalOceanDropletStatus.Active)
        {
            if ((await api.PowerOffAsync(droplet.Id, ct)).Failure is { } failed)
            {
                return DigitalOceanDropletAccess.ActionFor(failed);
            }

            changed = true;
        }

        if (changed)
        {
            this._logger.LogInformation("DigitalOcean droplet of service {ServiceId} suspended.", service.ServiceId);
        }

        // AlreadyDone only when the record was already set and the droplet was not Active; a
        // repeat suspend of a stopped droplet makes no API call.
        return changed ? PanelActionResult.Done() : PanelActionResult.AlreadyDone();
    }

    /// <summary>
    /// Clears the per-service suspension record.
    /// </summary>
    /// <param name="api">The API client for this service's credentials.</param>
    /// <param name="service">The provisioned service.</param>
    /// <param name="ct">Cancels the wait.</param>
    /// <returns>The panel action outcome.</returns>
    public async Task<PanelActionResult> UnsuspendAsync(IDigitalOceanApi api, PanelService service, CancellationToken ct)
    {
        // Loading first makes a service whose droplet can't be read report that failure instead of
        // having its record cleared. Unsuspend does not power the droplet back on; that takes a
        // separate start.
        if ((await DigitalOceanDropletAccess.LoadAsync(api, service, ct)).Failure is { } failure)
        {
            return DigitalOceanDropletAccess.ActionFor(failure);
        }

        if (!await this._state.IsSuspendedAsync(service.ServiceId, ct))
        {
            return PanelActionResult.AlreadyDone();
        }

        await this._state.SetSuspendedAsync(service.ServiceId, suspended: false, ct);
        this._logger.LogInformation("DigitalOcean droplet of service {ServiceId} unsuspended.", service.ServiceId);
        return PanelActionResult.Done();
    }
}
