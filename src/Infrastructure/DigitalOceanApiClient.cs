/*
 * Wraps the provider's HTTP API behind IDigitalOceanApi. Each public method builds a
 * DigitalOceanCall, hands it to one shared sender, and maps the wire reply to domain values
 * through the wire or firewall mapper. A failure reported by the sender is passed back as a failed
 * result carrying the same failure value. Answers that lack an expected droplet or action, and
 * lists that run past a hundred pages, make this class throw DigitalOceanApiException instead.
 * Full lists are paged by ReadAllAsync. Droplet actions are started by StartAsync, and for power,
 * resize and create they are then waited out by the action waiter, which uses the same sender and
 * clock.
 */
using System.Globalization;
using System.Linq;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;

/// <summary>The provider's API: reads of droplets, plans, regions, images, snapshots and firewalls, and the changes to them. A droplet action is waited out before it is confirmed.</summary>
internal sealed class DigitalOceanApiClient : IDigitalOceanApi
{
    /// <summary>
    /// The one sender used for every request, including the waiter's polling, so all calls share
    /// the same client, endpoint, limits and logger.
    /// </summary>
    private readonly DigitalOceanSender _sender;
    private readonly DigitalOceanActionWaiter _waiter;
    /// <summary>
    /// The clock used here only to place the metrics window. The sender and waiter get the same
    /// instance.
    /// </summary>
    private readonly TimeProvider _time;

    public DigitalOceanApiClient(HttpClient http, DigitalOceanEndpoint endpoint,
        DigitalOceanRequestLimits limits, TimeProvider time, ILogger logger)
    {
        _time = time;
        _sender = new DigitalOceanSender(http, endpoint, limits, time, logger);
        // The waiter is built after the sender because it takes the sender as its way to poll.
        _waiter = new DigitalOceanActionWaiter(_sender, time);
    }

    /// <summary>
    /// A failure passes through unchanged; on success the envelope's Droplet is mapped.
    /// </summary>
    public async Task<DigitalOceanResult<DigitalOceanDroplet>> GetDropletAsync(long id, CancellationToken ct)
    {
        DigitalOceanCall call = DigitalOceanCall.Get("get droplet", DigitalOceanPaths.Droplet(id), []);
        DigitalOceanResult<DigitalOceanDropletEnvelopeWire> result = await _sender.SendAsync<DigitalOceanDropletEnvelopeWire>(call, ct);
        return result.Failure != null
            ? DigitalOceanResult<DigitalOceanDroplet>.Fail(result.Failure.Value)
            : DigitalOceanResult<DigitalOceanDroplet>.Accept(DigitalOceanWireMapper.ToDroplet(result.Value.Droplet));
    }

    /// <summary>
    /// The tag filter is sent to the server, and the reply is filtered again with IsOwnedBy on each
    /// droplet's tags, so only droplets passing both checks come back. No match gives an accepted
    /// empty list.
    /// </summary>
    public async Task<DigitalOceanResult<IReadOnlyList<DigitalOceanDroplet>>> ListServiceDropletsAsync(int serviceId,
        CancellationToken ct)
    {
        var filter = new[] { Pair("tag_name", DigitalOceanTags.ForService(serviceId)) };
        DigitalOceanResult<IReadOnlyList<DigitalOceanDroplet>> all = await ReadAllAsync<DigitalOceanDropletsWire, DigitalOceanDroplet>(
            "find droplets", DigitalOceanPaths.Droplets, filter, DigitalOceanWireMapper.ToDropletPage, ct);
        if (all.Failure != null) return DigitalOceanResult<IReadOnlyList<DigitalOceanDroplet>>.Fail(all.Failure.Value);
        IReadOnlyList<DigitalOceanDroplet> owned = all.Value
            .Where(droplet => DigitalOceanTags.IsOwnedBy(droplet.Tags, serviceId)).ToList();
        return DigitalOceanResult<IReadOnlyList<DigitalOceanDroplet>>.Accept(owned);
    }

    /// <summary>
    /// Reads exactly one page chosen by the caller. Nothing here bounds page or perPage. The page
    /// number is passed to the mapper so it can work out the next page.
    /// </summary>
    public async Task<DigitalOceanResult<DigitalOceanPage<DigitalOceanDroplet>>> ListDropletsAsync(int page,
        int perPage, CancellationToken ct)
    {
        DigitalOceanCall call = DigitalOceanCall.Get("list droplets", DigitalOceanPaths.Droplets, PageQuery(page, perPage));
        DigitalOceanResult<DigitalOceanDropletsWire> result = await _sender.SendAsync<DigitalOceanDropletsWire>(call, ct);
        return result.Failure != null
            ? DigitalOceanResult<DigitalOceanPage<DigitalOceanDroplet>>.Fail(result.Failure.Value)
            : DigitalOceanResult<DigitalOceanPage<DigitalOceanDroplet>>.Accept(
                DigitalOceanWireMapper.ToDropletPage(result.Value, page));
    }

    /// <summary>
    /// Reads every page of sizes. The region is handed to ToPlanPage, which decides per size what
    /// goes in the list for that region.
    /// </summary>
    public Task<DigitalOceanResult<IReadOnlyList<VirtualServerPlan>>> ListPlansAsync(string? region, CancellationToken ct)
        => ReadAllAsync<DigitalOceanSizesWire, VirtualServerPlan>("list sizes", DigitalOceanPaths.Sizes, [],
            (wire, page) => DigitalOceanWireMapper.ToPlanPage(wire, page, region), ct);

    /// <summary>
    /// Two full reads run one after the other: regions first, then sizes only if regions succeeded.
    /// A failure in either ends the method with that failure.
    /// </summary>
    public async Task<DigitalOceanResult<IReadOnlyList<VirtualServerLocation>>> ListLocationsAsync(CancellationToken ct)
    {
        DigitalOceanResult<IReadOnlyList<VirtualServerLocation>> regions = await ReadAllAsync<DigitalOceanRegionsWire, VirtualServerLocation>("list regions", DigitalOceanPaths.Regions,
            [], DigitalOceanWireMapper.ToLocationPage, ct);
        if (regions.Failure != null) return DigitalOceanResult<IReadOnlyList<VirtualServerLocation>>.Fail(regions.Failure.Value);
        DigitalOceanResult<IReadOnlyList<DigitalOceanSizeWire>> sizes = await ReadAllAsync<DigitalOceanSizesWire, DigitalOceanSizeWire>("list sizes", DigitalOceanPaths.Sizes, [],
            DigitalOceanWireMapper.ToSizeWirePage, ct);
        if (sizes.Failure != null) return DigitalOceanResult<IReadOnlyList<VirtualServerLocation>>.Fail(sizes.Failure.Value);
        // Regions are made unique by Id. Each one gets the names of the sizes that ToPlan maps for
        // that region. OfType drops the sizes that map to null. Names are made unique with
        // ordinal comparison.
        IReadOnlyList<VirtualServerLocation> locations = [.. regions.Value
            .DistinctBy(location => location.Id)
            .Select(location => location with
            {
                AvailablePlans = [.. sizes.Value
                    .Select(size => DigitalOceanWireMapper.ToPlan(size, location.Id))
                    .OfType<VirtualServerPlan>()
                    .Select(plan => plan.Name)
                    .Distinct(StringComparer.Ordinal)]
            })];
        return DigitalOceanResult<IReadOnlyList<VirtualServerLocation>>.Accept(locations);
    }

    /// <summary>
    /// Loads the full plan list for the region, then takes the first plan whose Name equals the
    /// slug, using case-sensitive ordinal equality. With no match the result is NotFound.
    /// </summary>
    public async Task<DigitalOceanResult<VirtualServerPlan>> FindPlanAsync(string slug, string? region,
        CancellationToken ct)
    {
        DigitalOceanResult<IReadOnlyList<VirtualServerPlan>> list = await ListPlansAsync(region, ct);
        return PickOne(list, plan => plan.Name == slug);
    }

    /// <summary>
    /// Only images of type distribution are requested. Duplicates by Id are collapsed, keeping the
    /// first one seen across pages.
    /// </summary>
    public async Task<DigitalOceanResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct)
    {
        var filter = new[] { Pair("type", "distribution") };
        DigitalOceanResult<IReadOnlyList<VirtualServerImage>> list = await ReadAllAsync<DigitalOceanImagesWire, VirtualServerImage>(
            "list images", DigitalOceanPaths.Images, filter, DigitalOceanWireMapper.ToImagePage, ct);
        return list.Failure != null
            ? DigitalOceanResult<IReadOnlyList<VirtualServerImage>>.Fail(list.Failure.Value)
            : DigitalOceanResult<IReadOnlyList<VirtualServerImage>>.Accept(
                list.Value.DistinctBy(image => image.Id).ToList());
    }

    public async Task<DigitalOceanResult<VirtualServerImage>> FindImageAsync(string slug, CancellationToken ct)
    {
        // A slug that fails validation ends in NotFound without any request, so it never reaches
        // the request path.
        if (!DigitalOceanSlugs.IsValid(slug))
            return DigitalOceanResult<VirtualServerImage>.Fail(DigitalOceanFailure.NotFound);
        DigitalOceanCall call = DigitalOceanCall.Get("get image", DigitalOceanPaths.Image(slug), []);
        DigitalOceanResult<DigitalOceanImageEnvelopeWire> result = await _sender.SendAsync<DigitalOceanImageEnvelopeWire>(call, ct);
        if (result.Failure != null) return DigitalOceanResult<VirtualServerImage>.Fail(result.Failure.Value);
        VirtualServerImage? image = result.Value.Image is { } wire ? DigitalOceanWireMapper.ToImage(wire) : null;
        // A successful reply still counts as NotFound unless it holds an image whose mapped Id
        // equals the requested slug exactly.
        return image != null && image.Id == slug
            ? DigitalOceanResult<VirtualServerImage>.Accept(image)
            : DigitalOceanResult<VirtualServerImage>.Fail(DigitalOceanFailure.NotFound);
    }

    public async Task<DigitalOceanResult<DigitalOceanDroplet>> CreateDropletAsync(DigitalOceanNewDroplet droplet,
        CancellationToken ct)
    {
        // The service tag set here is the one ListServiceDropletsAsync later filters on, so it
        // ties the new droplet to its service.
        var body = new DigitalOceanCreateDropletWire(droplet.Name, droplet.Region, droplet.SizeSlug,
            droplet.ImageSlug, [DigitalOceanTags.ForService(droplet.ServiceId)],
            droplet.Options.Ipv6, droplet.Options.Monitoring, droplet.Options.Backups, droplet.Options.VpcUuid,
            droplet.UserData);
        DigitalOceanCall call = DigitalOceanCall.Order("create droplet", DigitalOceanPaths.Droplets, body);
        DigitalOceanResult<DigitalOceanCreateReplyWire> result = await _sender.SendAsync<DigitalOceanCreateReplyWire>(call, ct);
        if (result.Failure != null)
            return DigitalOceanResult<DigitalOceanDroplet>.Fail(result.Failure.Value);
        DigitalOceanDropletWire? wire = result.Value.Droplet;
        // Of the reply's action links, only the first one whose Rel is "create" is used.
        DigitalOceanActionLinkWire? action = result.Value.Links?.Actions?.FirstOrDefault(link => link.Rel == "create");
        // A reply without a droplet id and a create action id above zero is treated as a broken
        // answer and thrown, not returned as a failed result.
        if (wire == null || wire.Id <= 0 || action == null || action.Id <= 0)
            throw new DigitalOceanApiException(DigitalOceanApiFailureKind.InvalidAnswer, "create droplet",
                "the answer holds no droplet or no action to wait for");
        // The create action is waited out first, starting from InProgress, within the standard
        // deadline. Only then is the droplet itself polled until it counts as created, and that
        // poll gives the result.
        await _waiter.WaitAsync(action.Id, DigitalOceanActionState.InProgress,
            DigitalOceanPolling.Deadline, ct);
        return await _waiter.WaitUntilCreatedAsync(wire.Id, ct);
    }

    public Task<DigitalOceanResult<DigitalOceanDroplet>> WaitUntilCreatedAsync(long id, CancellationToken ct)
        => _waiter.WaitUntilCreatedAsync(id, ct);

    /// <summary>
    /// Starts power_on and waits for it within the standard deadline.
    /// </summary>
    public Task<DigitalOceanResult> PowerOnAsync(long id, CancellationToken ct)
        => RunAsync("power on", id, new DigitalOceanPowerActionWire("power_on"),
            DigitalOceanPolling.Deadline, ct);

    public async Task<DigitalOceanResult> PowerOffAsync(long id, CancellationToken ct)
    {
        // It presses first for the clean stop, and only presses off if the guest will not come down alone.
        try
        {
            return await RunAsync("shut down", id, new DigitalOceanPowerActionWire("shutdown"),
                DigitalOceanPolling.Shutdown, ct);
        }
        catch (DigitalOceanApiException exception) when (exception.Kind is DigitalOceanApiFailureKind.ActionTimedOut
                                                                         or DigitalOceanApiFailureKind.ActionFailed)
        {
            // The hard stop gets the standard deadline, while the graceful attempt above was held
            // to the Shutdown limit.
            return await RunAsync("power off", id, new DigitalOceanPowerActionWire("power_off"),
                DigitalOceanPolling.Deadline, ct);
        }
    }

    public Task<DigitalOceanResult> RebootAsync(long id, CancellationToken ct)
        => RunAsync("reboot", id, new DigitalOceanPowerActionWire("reboot"), DigitalOceanPolling.Deadline, ct);

    /// <summary>
    /// Sends the delete and returns its result without waiting for the droplet to go away.
    /// </summary>
    public Task<DigitalOceanResult> DeleteDropletAsync(long id, CancellationToken ct)
    {
        DigitalOceanCall call = DigitalOceanCall.Delete("delete droplet", DigitalOceanPaths.Droplet(id));
        return _sender.SendEmptyAsync(call, ct);
    }

    public async Task<DigitalOceanResult<DigitalOceanReadings>> ReadReadingsAsync(long id, CancellationToken ct)
    {
        // The window ends at the current UTC time and starts MetricsWindow earlier, both in Unix
        // seconds with invariant digits. For example, with now at 1,000,000 s and a one-hour
        // window, start is 996400 and end is 1000000.
        DateTimeOffset now = _time.GetUtcNow();
        IReadOnlyList<KeyValuePair<string, string>> window =
        [
            Pair("host_id", id.ToString(CultureInfo.InvariantCulture)),
            Pair("start", (now - DigitalOceanPolling.MetricsWindow).ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture)),
            Pair("end", now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture))
        ];
        // The three reads run one after another. Each one that fails yields an empty reply through
        // ReadMetricsAsync, so this method accepts its result even when some or all readings are
        // missing.
        DigitalOceanMetricsWire cpu = await ReadMetricsAsync("read processor time",
            DigitalOceanPaths.CpuMetrics, window, ct);
        DigitalOceanMetricsWire total = await ReadMetricsAsync("read total memory",
            DigitalOceanPaths.MemoryTotalMetrics, window, ct);
        DigitalOceanMetricsWire available = await ReadMetricsAsync("read available memory",
            DigitalOceanPaths.MemoryAvailableMetrics, window, ct);
        // CPU series are keyed by the mode label, while both memory series are keyed by host_id.
        IReadOnlyList<DigitalOceanMetricSeries> cpuSeries = DigitalOceanWireMapper.ToSeries(cpu, "mode");
        IReadOnlyList<DigitalOceanMetricSeries> totalSeries = DigitalOceanWireMapper.ToSeries(total, "host_id");
        IReadOnlyList<DigitalOceanMetricSeries> availableSeries = DigitalOceanWireMapper.ToSeries(available, "host_id");
        return DigitalOceanResult<DigitalOceanReadings>.Accept(new DigitalOceanReadings(
            DigitalOceanMetrics.CpuPercent(cpuSeries),
            DigitalOceanMetrics.LatestBytes(totalSeries),
            DigitalOceanMetrics.LatestBytes(availableSeries)));
    }

    /// <summary>
    /// Starts a resize to the given size slug and waits within the standard deadline. growDisk is
    /// sent as given.
    /// </summary>
    public Task<DigitalOceanResult> ResizeAsync(long id, string sizeSlug, bool growDisk, CancellationToken ct)
        => RunAsync("resize", id, new DigitalOceanResizeActionWire("resize", sizeSlug, growDisk),
            DigitalOceanPolling.Deadline, ct);

    /// <summary>
    /// Collects every page of the droplet's snapshots and collapses duplicates by Id, keeping the
    /// first one seen.
    /// </summary>
    public async Task<DigitalOceanResult<IReadOnlyList<DigitalOceanSnapshot>>> ListSnapshotsAsync(long id,
        CancellationToken ct)
    {
        DigitalOceanResult<IReadOnlyList<DigitalOceanSnapshot>> all = await ReadAllAsync<DigitalOceanSnapshotsWire, DigitalOceanSnapshot>(
            "list snapshots", DigitalOceanPaths.DropletSnapshots(id), [], DigitalOceanWireMapper.ToSnapshotPage, ct);
        return all.Failure != null
            ? DigitalOceanResult<IReadOnlyList<DigitalOceanSnapshot>>.Fail(all.Failure.Value)
            : DigitalOceanResult<IReadOnlyList<DigitalOceanSnapshot>>.Accept(
                all.Value.DistinctBy(snapshot => snapshot.Id).ToList());
    }

    /// <summary>
    /// Returns as soon as the snapshot action is accepted, with no waiting. Its progress can be
    /// read later through GetActionStateAsync.
    /// </summary>
    public Task<DigitalOceanResult<DigitalOceanStartedAction>> StartSnapshotAsync(long id, string name,
        CancellationToken ct)
        => StartAsync("create snapshot", id, new DigitalOceanSnapshotActionWire("snapshot", name), ct);

    /// <summary>
    /// Like StartSnapshotAsync, this only starts the rebuild from the snapshot id and returns the
    /// started action.
    /// </summary>
    public Task<DigitalOceanResult<DigitalOceanStartedAction>> StartRebuildAsync(long id,
        long snapshotId, CancellationToken ct)
        => StartAsync("rebuild", id, new DigitalOceanRebuildActionWire("rebuild", snapshotId), ct);

    public async Task<DigitalOceanResult<IReadOnlyList<DigitalOceanStartedAction>>> ListRebuildsAsync(long id,
        DateTimeOffset since, CancellationToken ct)
    {
        // Asks only for page 1 with 200 actions, so actions beyond that page are not examined.
        // ToRebuilds then applies the since cutoff.
        DigitalOceanCall call = DigitalOceanCall.Get("list actions", DigitalOceanPaths.DropletActions(id), PageQuery(1, 200));
        DigitalOceanResult<DigitalOceanActionsWire> result = await _sender.SendAsync<DigitalOceanActionsWire>(call, ct);
        return result.Failure != null
            ? DigitalOceanResult<IReadOnlyList<DigitalOceanStartedAction>>.Fail(result.Failure.Value)
            : DigitalOceanResult<IReadOnlyList<DigitalOceanStartedAction>>.Accept(
                DigitalOceanWireMapper.ToRebuilds(result.Value, since));
    }

    /// <summary>
    /// Sends the delete and returns its result without waiting.
    /// </summary>
    public Task<DigitalOceanResult> DeleteSnapshotAsync(long snapshotId, CancellationToken ct)
    {
        DigitalOceanCall call = DigitalOceanCall.Delete("delete snapshot", DigitalOceanPaths.Snapshot(snapshotId));
        return _sender.SendEmptyAsync(call, ct);
    }

    /// <summary>
    /// Returns the waiter's single read of the action's state, with no result wrapper around it.
    /// </summary>
    public Task<DigitalOceanActionState> GetActionStateAsync(long actionId, CancellationToken ct)
        => _waiter.ReadStateAsync(actionId, ct);

    /// <summary>
    /// Reads every page of firewalls. The name is handed to the firewall mapper, which picks the
    /// entries per page.
    /// </summary>
    public Task<DigitalOceanResult<IReadOnlyList<DigitalOceanFirewall>>> FindFirewallsAsync(string name, CancellationToken ct)
        => ReadAllAsync<DigitalOceanFirewallsWire, DigitalOceanFirewall>("list firewalls", DigitalOceanPaths.Firewalls, [],
            (wire, page) => DigitalOceanFirewallMapper.ToPage(wire, page, name), ct);

    /// <summary>
    /// The reply body is parsed, but only success or failure is used. The created firewall is not
    /// returned.
    /// </summary>
    public async Task<DigitalOceanResult> CreateFirewallAsync(string name, long dropletId,
        DigitalOceanFirewallRuleSet rules, CancellationToken ct)
    {
        DigitalOceanCall call = DigitalOceanCall.Order("create firewall", DigitalOceanPaths.Firewalls,
            DigitalOceanFirewallMapper.ToBody(name, dropletId, rules));
        DigitalOceanResult<DigitalOceanFirewallEnvelopeWire> result = await _sender.SendAsync<DigitalOceanFirewallEnvelopeWire>(call, ct);
        return result.Failure != null ? DigitalOceanResult.Fail(result.Failure.Value) : DigitalOceanResult.Accept();
    }

    /// <summary>
    /// Uses the same body builder as CreateFirewallAsync, sent as a replacement to the firewall's
    /// own path.
    /// </summary>
    public async Task<DigitalOceanResult> ReplaceFirewallAsync(string id, string name, long dropletId,
        DigitalOceanFirewallRuleSet rules, CancellationToken ct)
    {
        DigitalOceanCall call = DigitalOceanCall.Replace("replace firewall", DigitalOceanPaths.Firewall(id),
            DigitalOceanFirewallMapper.ToBody(name, dropletId, rules));
        DigitalOceanResult<DigitalOceanFirewallEnvelopeWire> result = await _sender.SendAsync<DigitalOceanFirewallEnvelopeWire>(call, ct);
        return result.Failure != null ? DigitalOceanResult.Fail(result.Failure.Value) : DigitalOceanResult.Accept();
    }

    public Task<DigitalOceanResult> DeleteFirewallAsync(string id, CancellationToken ct)
    {
        DigitalOceanCall call = DigitalOceanCall.Delete("delete firewall", DigitalOceanPaths.Firewall(id));
        return _sender.SendEmptyAsync(call, ct);
    }

    private static KeyValuePair<string, string> Pair(string name, string value) => new(name, value);

    /// <summary>
    /// Formats the page fields with invariant digits. For example, page 3 with 200 per page gives
    /// page=3 and per_page=200.
    /// </summary>
    private static List<KeyValuePair<string, string>> PageQuery(int page, int perPage) =>
    [
        Pair("page", page.ToString(CultureInfo.InvariantCulture)),
        Pair("per_page", perPage.ToString(CultureInfo.InvariantCulture))
    ];

    /// <summary>
    /// A read of the droplet's metrics. Where the lookup fails, the readings come back empty instead of failing
    /// the whole read.
    /// </summary>
    private async Task<DigitalOceanMetricsWire> ReadMetricsAsync(string operation, string path,
        IReadOnlyList<KeyValuePair<string, string>> query, CancellationToken ct)
    {
        // Sent as a probe call, and any failure becomes an empty wire value with no data rather
        // than a failed result.
        DigitalOceanResult<DigitalOceanMetricsWire> result = await _sender.SendAsync<DigitalOceanMetricsWire>(
            DigitalOceanCall.Probe(operation, path, query), ct);
        return result.Failure == null ? result.Value : new DigitalOceanMetricsWire(null);
    }

    /// <summary>
    /// A failed list passes its failure through. Otherwise the first item matching the predicate is
    /// accepted, and no match gives NotFound. The class constraint lets null stand for no match.
    /// </summary>
    private static DigitalOceanResult<T> PickOne<T>(DigitalOceanResult<IReadOnlyList<T>> list, Func<T, bool> match)
        where T : class
    {
        if (list.Failure != null) return DigitalOceanResult<T>.Fail(list.Failure.Value);
        T? found = list.Value.FirstOrDefault(match);
        return found != null
            ? DigitalOceanResult<T>.Accept(found)
            : DigitalOceanResult<T>.Fail(DigitalOceanFailure.NotFound);
    }

    /// <summary>
    /// Requests pages 1 to 100 at 200 items each, so at most 20,000 items. The caller's filter goes
    /// ahead of the paging fields in each query. For example, 450 items arrive as pages of 200, 200
    /// and 50, and the loop stops once the mapper reports no next page.
    /// </summary>
    private async Task<DigitalOceanResult<IReadOnlyList<TItem>>> ReadAllAsync<TWire, TItem>(string operation,
        string path, IReadOnlyList<KeyValuePair<string, string>> filter, Func<TWire, int, DigitalOceanPage<TItem>> read,
        CancellationToken ct) where TWire : class where TItem : class
    {
        var items = new List<TItem>();
        for (int page = 1; page <= 100; page++)
        {
            DigitalOceanCall call = DigitalOceanCall.Get(operation, path, [.. filter, ..PageQuery(page, 200)]);
            DigitalOceanResult<TWire> result = await _sender.SendAsync<TWire>(call, ct);
            // A failure on any page discards the items already gathered and returns only that
            // failure.
            if (result.Failure != null) return DigitalOceanResult<IReadOnlyList<TItem>>.Fail(result.Failure.Value);
            DigitalOceanPage<TItem> one = read(result.Value, page);
            items.AddRange(one.Items);
            if (one.NextPage == null)
                return DigitalOceanResult<IReadOnlyList<TItem>>.Accept(items);
        }
        // Reached only when page 100 still reports a next page.
        throw new DigitalOceanApiException(DigitalOceanApiFailureKind.InvalidAnswer, operation,
            "the list does not end");
    }

    /// <summary>Starts one droplet action and waits, within the limit, for it to end.</summary>
    private async Task<DigitalOceanResult> RunAsync(string operation, long id, object body, TimeSpan limit,
        CancellationToken ct)
    {
        // A failure to start the action is returned as a failed result and nothing is waited for.
        DigitalOceanResult<DigitalOceanStartedAction> started = await StartAsync(operation, id, body, ct);
        if (started.Failure != null) return DigitalOceanResult.Fail(started.Failure.Value);
        // The action's starting state is passed on so the waiter knows where it begins. Anything
        // the wait throws propagates, which is what PowerOffAsync catches. If the wait returns,
        // the run counts as accepted.
        await _waiter.WaitAsync(started.Value.Id, started.Value.State, limit, ct);
        return DigitalOceanResult.Accept();
    }

    private async Task<DigitalOceanResult<DigitalOceanStartedAction>> StartAsync(string operation, long id,
        object body, CancellationToken ct)
    {
        // Every droplet action is posted to the droplet's actions path. Only the body differs
        // between operations.
        DigitalOceanCall call = DigitalOceanCall.Post(operation, DigitalOceanPaths.DropletActions(id), body);
        DigitalOceanResult<DigitalOceanActionEnvelopeWire> result = await _sender.SendAsync<DigitalOceanActionEnvelopeWire>(call, ct);
        if (result.Failure != null)
            return DigitalOceanResult<DigitalOceanStartedAction>.Fail(result.Failure.Value);
        DigitalOceanActionWire? action = result.Value.Action;
        // A reply without an action id above zero is thrown as a broken answer instead of being
        // returned as a failure.
        if (action == null || action.Id <= 0)
            throw new DigitalOceanApiException(DigitalOceanApiFailureKind.InvalidAnswer, operation,
                "the answer holds no action");
        // The status text is parsed into a state here, so RunAsync and callers of the start
        // methods get a typed state.
        return DigitalOceanResult<DigitalOceanStartedAction>.Accept(
            new DigitalOceanStartedAction(action.Id, DigitalOceanActionStates.Parse(action.Status)));
    }

}
