/*
 * Answers the panel's read requests against DigitalOcean: a droplet's usage, the image, plan and
 * location lists, a paged list of droplets, and a connection test. Each method gets the API client
 * per call and turns an API failure into a panel refusal through DigitalOceanErrors.ToRefusal.
 * Suspension is not read from DigitalOcean but from the shared service state. That state is keyed
 * by service id, taken from the service or from a droplet's tags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Application;

/// <summary>
/// The plugin's read side: the usage of a droplet and the config lists.
/// These observe, and do not write — where a droplet is suspended the
/// power state is reported as suspended rather than as what the droplet
/// itself reports.
/// </summary>
internal sealed class DigitalOceanReadOperations
{
    /// <summary>
    /// Stamps each usage result with the current UTC time.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Holds the plugin's own suspended flag per service; the usage and listing paths both read it.
    /// </summary>
    private readonly IDigitalOceanServiceState _state;

    public DigitalOceanReadOperations(TimeProvider time, IDigitalOceanServiceState state)
    {
        _time = time;
        _state = state;
    }

    public async Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(
        IDigitalOceanApi api,
        PanelService service,
        CancellationToken ct)
    {
        // The droplet lookup can refuse, for example when the droplet is not found; that refusal
        // is returned unchanged as the result.
        var resolved = await DigitalOceanDropletAccess.LoadAsync(api, service, ct);
        if (resolved.Failure is { } refused)
        {
            return DigitalOceanDropletAccess.ValueFor<VirtualServerUsage>(refused);
        }

        var droplet = resolved.Value;
        var suspended = await _state.IsSuspendedAsync(service.ServiceId, ct);

        // Readings are only asked for while the droplet is active and not suspended.
        double? cpu = null;
        long? used = null;
        long? memory = null;
        // A failed reading is not a refusal: the live fields stay null and the usage still returns
        // with the droplet's sizes.
        if (!suspended && droplet.Status is DigitalOceanDropletStatus.Active)
        {
            var read = await api.ReadReadingsAsync(droplet.Id, ct);
            if (read.Failure is null)
            {
                cpu = read.Value.CpuPercent;
                used = read.Value.MemoryUsedBytes;
                memory = read.Value.MemoryTotalBytes;
            }
        }

        // For a suspended droplet: power state Suspended, CPU and used memory null, total memory
        // taken from droplet.MemoryBytes because no reading was made.
        return ValueResult<VirtualServerUsage, PanelRefusalReason>.Done(new VirtualServerUsage(
            suspended ? VirtualServerPowerState.Suspended : droplet.PowerState,
            cpu,
            used,
            memory is not null ? memory : droplet.MemoryBytes,
            null,
            droplet.DiskBytes,
            null,
            droplet.TransferBytes,
            _time.GetUtcNow()));
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        IDigitalOceanApi api,
        CancellationToken ct)
    {
        var listed = await api.ListImagesAsync(ct);
        return listed.Failure is { } refused
            ? ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Refused(DigitalOceanErrors.ToRefusal(refused))
            : ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Done(listed.Value);
    }

    /// <summary>
    /// The region is passed to the API as given, null included.
    /// </summary>
    public async Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        IDigitalOceanApi api,
        string? region,
        CancellationToken ct)
    {
        var listed = await api.ListPlansAsync(region, ct);
        return listed.Failure is { } refused
            ? ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Refused(DigitalOceanErrors.ToRefusal(refused))
            : ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Done(listed.Value);
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        IDigitalOceanApi api,
        CancellationToken ct)
    {
        var listed = await api.ListLocationsAsync(ct);
        return listed.Failure is { } refused
            ? ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>.Refused(DigitalOceanErrors.ToRefusal(refused))
            : ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>.Done(listed.Value);
    }

    /// <summary>
    /// The cursor is a page number in invariant decimal digits, and null means page 1.
    /// </summary>
    public async Task<PanelAccountListResult> ListServersAsync(
        IDigitalOceanApi api,
        string? cursor,
        CancellationToken ct)
    {
        var page = 1;
        // NumberStyles.None rejects signs, spaces and separators, so "-2", " 3" and "abc" throw,
        // and "0" fails the page < 1 check; a bad cursor is an argument error, not a refusal.
        if (cursor is not null && (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out page) || page < 1))
        {
            throw new ArgumentException("The cursor is not one this plugin issued.", nameof(cursor));
        }

        // Pages hold 200 droplets each.
        var listed = await api.ListDropletsAsync(page, 200, ct);
        if (listed.Failure is { } refused)
        {
            return PanelAccountListResult.Refused(DigitalOceanErrors.ToRefusal(refused));
        }

        var accounts = new List<PanelAccount>();
        // Suspension is looked up one droplet at a time, one await each.
        foreach (var droplet in listed.Value.Items)
        {
            accounts.Add(new PanelAccount(
                droplet.Reference,
                droplet.Name,
                await IsSuspendedAsync(droplet, ct) ? PanelAccountStatus.Suspended : PanelAccountStatus.Active,
                droplet.SizeSlug,
                null));
        }

        // A NextPage of 3 becomes the cursor "3", which the next call parses back. A null NextPage
        // gives a null cursor, ending the paging.
        return PanelAccountListResult.Page(accounts, listed.Value.NextPage?.ToString(CultureInfo.InvariantCulture));
    }

    public async Task<PanelConnectionTestResult> TestConnectionAsync(IDigitalOceanApi api, CancellationToken ct)
    {
        // API exceptions and cancellations are reported as a failed test, unless the caller's
        // token is cancelled, in which case the filter lets the exception propagate.
        try
        {
            // A one-droplet page is enough to prove the credentials work and also returns the
            // account's droplet total.
            var listed = await api.ListDropletsAsync(1, 1, ct);
            // Access denied means the credentials were rejected, and other known failures count as
            // unexpected. An undefined failure value throws.
            return listed.Failure switch
            {
                null => PanelConnectionTestResult.Connected(null, listed.Value.Total),
                DigitalOceanFailure.AccessDenied => PanelConnectionTestResult.Failed(PanelConnectionOutcome.CredentialsRejected),
                DigitalOceanFailure.Rejected or DigitalOceanFailure.NotFound => PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unexpected),
                _ => throw new ArgumentOutOfRangeException(nameof(listed), listed.Failure, "Not a defined failure."),
            };
        }
        catch (Exception exception) when (IsUnreachable(exception) && !ct.IsCancellationRequested)
        {
            // Never the credential in the reason.
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unexpected);
        }
    }

    private async Task<bool> IsSuspendedAsync(DigitalOceanDroplet droplet, CancellationToken ct)
    {
        // A droplet with no service id in its tags is never counted as suspended; the state store
        // is then not queried.
        var serviceId = DigitalOceanTags.ServiceIdOf(droplet.Tags);
        return serviceId is not null && await _state.IsSuspendedAsync(serviceId.Value, ct);
    }

    private static bool IsUnreachable(Exception exception)
    {
        // OperationCanceledException counts here so that a cancellation the caller did not ask
        // for, such as a timeout, reads as unreachable.
        return exception is DigitalOceanApiException or OperationCanceledException;
    }
}
