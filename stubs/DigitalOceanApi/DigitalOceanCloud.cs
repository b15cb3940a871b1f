// Stand-in for the DigitalOcean API: one account's droplets, actions, snapshots and firewalls, kept in memory.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Stubs.Api;

/// <summary>A request the account cannot carry out, answered with its HTTP status and error id.</summary>
internal sealed class DigitalOceanCloudException(int status, string id, string message) : Exception(message)
{
    public int Status { get; } = status;

    public string Id { get; } = id;

    public static DigitalOceanCloudException NotFound() =>
        new(404, "not_found", "The resource you were accessing could not be found.");

    public static DigitalOceanCloudException Unprocessable(string message) => new(422, "unprocessable_entity", message);
}

/// <summary>One page of a list, with the link to the next page while more follow.</summary>
internal sealed record DigitalOceanPaging(int Page, int PerPage, Func<int, string> Link)
{
    public JsonObject Of(string key, IEnumerable<JsonNode> items)
    {
        List<JsonNode> all = items.ToList();
        var pages = new JsonObject();
        // This stub gives only a next link. The real API's pages object also carries first, prev
        // and last links where they apply.
        if (Page * PerPage < all.Count) pages["next"] = Link(Page + 1);
        return new JsonObject
        {
            [key] = new JsonArray([.. all.Skip((Page - 1) * PerPage).Take(PerPage)]),
            ["links"] = new JsonObject { ["pages"] = pages },
            ["meta"] = new JsonObject { ["total"] = all.Count },
        };
    }
}

/// <summary>
/// The account's state. Actions complete a set time after they start; each request first settles
/// the actions whose time has come, so their effects land in the order they completed.
/// </summary>
internal sealed class DigitalOceanCloud(TimeProvider time, TimeSpan actionTime, double guestLoad)
{
    private const string Active = "active";
    private const string Off = "off";

    private readonly Lock _gate = new();
    private readonly Dictionary<long, Droplet> _droplets = [];
    private readonly Dictionary<long, CloudAction> _actions = [];
    private readonly Dictionary<long, Snapshot> _snapshots = [];
    private readonly Dictionary<string, JsonObject> _firewalls = [];
    private long _lastId = 400_000_000;

    private sealed class Droplet(long id, string name, DigitalOceanCatalogueRegion region, DigitalOceanCatalogueSize size)
    {
        public long Id { get; } = id;
        public string Name { get; } = name;
        public DigitalOceanCatalogueRegion Region { get; } = region;
        public DigitalOceanCatalogueSize Size { get; set; } = size;
        public int Disk { get; set; } = size.Disk;
        public string Status { get; set; } = "new";
        public JsonObject Image { get; set; } = [];
        public string[] Tags { get; init; } = [];
        public string[] Features { get; init; } = [];

        /// <summary>The spans in which it ran; the last one is open while it runs.</summary>
        public List<(DateTimeOffset From, DateTimeOffset? To)> Runs { get; } = [];
    }

    private sealed record Snapshot(long Id, string Name, long DropletId, DateTimeOffset CreatedAt, double SizeGigabytes);

    private sealed record CloudAction(long Id, long DropletId, string Type, DateTimeOffset StartedAt,
        DateTimeOffset CompletesAt, Action<Droplet, DateTimeOffset> Effect)
    {
        public bool Completed { get; set; }
    }

    public JsonObject CreateDroplet(JsonObject body)
    {
        string name = Text(body, "name") is { Length: > 0 } given ? given : throw Refuse("name is required");
        DigitalOceanCatalogueRegion region = DigitalOceanCatalogue.Regions.FirstOrDefault(r => r.Slug == Text(body, "region"))
            ?? throw Refuse("the region is not available");
        DigitalOceanCatalogueSize size = Offered(Text(body, "size"), region.Slug);
        DigitalOceanCatalogueImage image = DigitalOceanCatalogue.Images.FirstOrDefault(i => i.Slug == Text(body, "image"))
            ?? throw Refuse("the image is not available");
        lock (_gate)
        {
            DateTimeOffset now = Settle();
            // This stub reads only name, region, size, image, tags and three feature flags. It
            // ignores ssh_keys, user_data and the other creation fields that the real API applies.
            var droplet = new Droplet(++_lastId, name, region, size)
            {
                Image = Show(image),
                Tags = body["tags"] is JsonArray tags ? [.. tags.Select(tag => tag!.GetValue<string>())] : [],
                Features = [.. new[] { "ipv6", "monitoring", "backups" }.Where(feature => Flag(body, feature))],
            };
            _droplets[droplet.Id] = droplet;
            CloudAction create = Start(droplet, "create", now, (d, at) => Power(d, Active, at));
            return new JsonObject
            {
                ["droplet"] = Show(droplet),
                ["links"] = new JsonObject
                {
                    ["actions"] = new JsonArray(new JsonObject { ["id"] = create.Id, ["rel"] = "create" }),
                },
            };
        }
    }

    public JsonObject ListDroplets(string? tag, DigitalOceanPaging paging)
    {
        lock (_gate)
        {
            Settle();
            return paging.Of("droplets", _droplets.Values
                .Where(droplet => tag is null || droplet.Tags.Contains(tag))
                .OrderBy(droplet => droplet.Id).Select(Show));
        }
    }

    public JsonObject GetDroplet(long id)
    {
        lock (_gate)
        {
            Settle();
            return new JsonObject { ["droplet"] = Show(Find(id)) };
        }
    }

    public void DeleteDroplet(long id)
    {
        lock (_gate)
        {
            Settle();
            _droplets.Remove(Find(id).Id);
        }
    }

    public JsonObject StartAction(long dropletId, JsonObject body)
    {
        lock (_gate)
        {
            DateTimeOffset now = Settle();
            Droplet droplet = Find(dropletId);
            if (Locked(droplet)) throw Refuse("the droplet already has a pending event");
            string type = Text(body, "type") ?? string.Empty;
            // This stub knows only these six action types. Others the real API accepts, such as
            // rename, enable_ipv6 or password_reset, are refused here as unknown.
            Action<Droplet, DateTimeOffset> effect = type switch
            {
                "power_on" or "reboot" => (d, at) => Power(d, Active, at),
                "shutdown" or "power_off" => (d, at) => Power(d, Off, at),
                "resize" => Resize(droplet, Offered(Text(body, "size"), droplet.Region.Slug), Flag(body, "disk")),
                "snapshot" => TakeSnapshot(Text(body, "name") is { Length: > 0 } name ? name : throw Refuse("name is required")),
                "rebuild" => Rebuild(OwnSnapshot(droplet, body["image"])),
                _ => throw Refuse("the action type is not known"),
            };
            return new JsonObject { ["action"] = Show(Start(droplet, type, now, effect)) };
        }
    }

    public JsonObject GetAction(long id)
    {
        lock (_gate)
        {
            Settle();
            return _actions.TryGetValue(id, out CloudAction? action)
                ? new JsonObject { ["action"] = Show(action) }
                : throw DigitalOceanCloudException.NotFound();
        }
    }

    public JsonObject ListActions(long dropletId, DigitalOceanPaging paging)
    {
        lock (_gate)
        {
            Settle();
            long id = Find(dropletId).Id;
            // Newest first, as the platform lists them.
            return paging.Of("actions", _actions.Values.Where(action => action.DropletId == id)
                .OrderByDescending(action => action.Id).Select(Show));
        }
    }

    public JsonObject ListSnapshots(long dropletId, DigitalOceanPaging paging)
    {
        lock (_gate)
        {
            Settle();
            long id = Find(dropletId).Id;
            return paging.Of("snapshots", _snapshots.Values.Where(snapshot => snapshot.DropletId == id)
                .OrderBy(snapshot => snapshot.Id).Select(Show));
        }
    }

    public void DeleteSnapshot(long id)
    {
        lock (_gate)
        {
            Settle();
            if (!_snapshots.Remove(id)) throw DigitalOceanCloudException.NotFound();
        }
    }

    public JsonObject ListFirewalls(DigitalOceanPaging paging)
    {
        lock (_gate)
        {
            return paging.Of("firewalls", _firewalls.Values.Select(firewall => firewall.DeepClone()));
        }
    }

    public JsonObject SaveFirewall(string? id, JsonObject body)
    {
        if (Text(body, "name") is not { Length: > 0 }) throw Refuse("name is required");
        lock (_gate)
        {
            if (id is not null && !_firewalls.ContainsKey(id)) throw DigitalOceanCloudException.NotFound();
            id ??= Guid.NewGuid().ToString("D");
            // The rules, droplets and tags are kept as they were sent.
            var firewall = new JsonObject
            {
                ["id"] = id, ["name"] = Text(body, "name"),
                ["inbound_rules"] = body["inbound_rules"]?.DeepClone() ?? new JsonArray(),
                ["outbound_rules"] = body["outbound_rules"]?.DeepClone() ?? new JsonArray(),
                ["droplet_ids"] = body["droplet_ids"]?.DeepClone() ?? new JsonArray(),
                ["tags"] = body["tags"]?.DeepClone() ?? new JsonArray(),
            };
            // The stored firewall lacks the status, created_at and pending_changes fields the real
            // API returns, and its rules are never checked.
            _firewalls[id] = firewall;
            return new JsonObject { ["firewall"] = firewall.DeepClone() };
        }
    }

    public void DeleteFirewall(string id)
    {
        lock (_gate)
        {
            if (!_firewalls.Remove(id)) throw DigitalOceanCloudException.NotFound();
        }
    }

    /// <summary>
    /// A Prometheus range answer over [start, end], computed from how long the droplet has run:
    /// its processor time by mode, the guest load taken as busy, and its memory.
    /// </summary>
    public JsonObject Metrics(string metric, long hostId, long start, long end)
    {
        lock (_gate)
        {
            Settle();
            Droplet droplet = Find(hostId);
            var result = new JsonArray();
            long totalBytes = droplet.Size.Memory * 1024L * 1024L;
            // This stub picks its own step, a fifth of the range, so each series has about six
            // computed points, not sampled readings.
            long step = Math.Max(1, (end - start) / 5);
            IEnumerable<long> times = Enumerable.Range(0, (int)((end - start) / step) + 1).Select(i => start + i * step);
            double[] shares = metric == "cpu" ? [1 - guestLoad, guestLoad * 0.75, guestLoad * 0.25] : [];
            string[] modes = ["idle", "user", "system"];
            // A droplet that does not run reports no series, as its agent sends none.
            if (droplet.Status == Active && end >= start)
            {
                // This stub serves only three metrics. Other droplet metrics of the real
                // monitoring API, such as load_1 or memory_free, get 404 here.
                Func<long, double>[] series = metric switch
                {
                    "cpu" => [.. shares.Select(share => (Func<long, double>)(at => RunSeconds(droplet, at) * droplet.Size.Vcpus * share))],
                    "memory_total" => [_ => totalBytes],
                    "memory_available" => [_ => Math.Floor(totalBytes * (1 - guestLoad))],
                    _ => throw DigitalOceanCloudException.NotFound(),
                };
                for (int i = 0; i < series.Length; i++)
                {
                    var labels = new JsonObject { ["host_id"] = hostId.ToString(CultureInfo.InvariantCulture) };
                    if (metric == "cpu") labels["mode"] = modes[i];
                    Func<long, double> valueAt = series[i];
                    result.Add(new JsonObject
                    {
                        ["metric"] = labels,
                        ["values"] = new JsonArray([.. times.Select(at => (JsonNode)new JsonArray(
                            at, valueAt(at).ToString("R", CultureInfo.InvariantCulture)))]),
                    });
                }
            }

            return new JsonObject { ["data"] = new JsonObject { ["result"] = result } };
        }
    }

    public static JsonObject Show(DigitalOceanCatalogueSize size) => new()
    {
        ["slug"] = size.Slug, ["memory"] = size.Memory, ["vcpus"] = size.Vcpus, ["disk"] = size.Disk,
        ["transfer"] = size.Transfer, ["available"] = size.Available,
        ["regions"] = new JsonArray([.. size.Regions.Select(region => (JsonNode)region)]),
    };

    public static JsonObject Show(DigitalOceanCatalogueRegion region) => new()
    {
        ["slug"] = region.Slug, ["name"] = region.Name, ["available"] = region.Available,
    };

    public static JsonObject Show(DigitalOceanCatalogueImage image) => new()
    {
        ["slug"] = image.Slug, ["name"] = image.Name, ["distribution"] = image.Distribution,
        ["public"] = image.Public, ["status"] = image.Status,
    };

    private static DigitalOceanCloudException Refuse(string message) => DigitalOceanCloudException.Unprocessable(message);

    private static string? Text(JsonObject body, string key) =>
        body[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    private static bool Flag(JsonObject body, string key) =>
        body[key] is JsonValue value && value.TryGetValue(out bool flag) && flag;

    private static string Stamp(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static DigitalOceanCatalogueSize Offered(string? slug, string region) =>
        DigitalOceanCatalogue.Sizes.FirstOrDefault(size => size.Slug == slug && size.Available && size.Regions.Contains(region))
        ?? throw Refuse("the size is not offered in the droplet's region");

    private static void Power(Droplet droplet, string status, DateTimeOffset at)
    {
        bool running = droplet.Runs.Count > 0 && droplet.Runs[^1].To is null;
        if (status == Active && !running) droplet.Runs.Add((at, null));
        if (status == Off && running) droplet.Runs[^1] = (droplet.Runs[^1].From, at);
        droplet.Status = status;
    }

    private static double RunSeconds(Droplet droplet, long at)
    {
        DateTimeOffset until = DateTimeOffset.FromUnixTimeSeconds(at);
        return droplet.Runs.Sum(run =>
            Math.Max(0, ((run.To is { } to && to < until ? to : until) - run.From).TotalSeconds));
    }

    /// <summary>Refused as the platform refuses it: the droplet must be off, and its disk cannot shrink.</summary>
    private static Action<Droplet, DateTimeOffset> Resize(Droplet droplet, DigitalOceanCatalogueSize size, bool disk)
    {
        if (droplet.Status != Off) throw Refuse("the droplet must be off before a resize");
        if (disk && size.Disk < droplet.Disk) throw Refuse("the disk of a droplet cannot shrink");
        return (resized, _) =>
        {
            resized.Size = size;
            if (disk) resized.Disk = size.Disk;
        };
    }

    private Action<Droplet, DateTimeOffset> TakeSnapshot(string name) => (droplet, at) =>
    {
        var snapshot = new Snapshot(++_lastId, name, droplet.Id, at, Math.Round(droplet.Disk * guestLoad, 2));
        _snapshots[snapshot.Id] = snapshot;
    };

    private static Action<Droplet, DateTimeOffset> Rebuild(Snapshot snapshot) => (droplet, at) =>
    {
        droplet.Image = new JsonObject
        {
            ["id"] = snapshot.Id, ["name"] = snapshot.Name, ["type"] = "snapshot", ["public"] = false, ["status"] = "available",
        };
        Power(droplet, Active, at);
    };

    /// <summary>
    /// This stub rebuilds only from a snapshot of the same droplet, given by id. The real API also
    /// accepts a public image slug.
    /// </summary>
    private Snapshot OwnSnapshot(Droplet droplet, JsonNode? image) =>
        image is JsonValue value && value.TryGetValue(out long id)
        && _snapshots.TryGetValue(id, out Snapshot? snapshot) && snapshot.DropletId == droplet.Id
            ? snapshot
            : throw Refuse("the image is not a snapshot of this droplet");

    private Droplet Find(long id) =>
        _droplets.TryGetValue(id, out Droplet? droplet) ? droplet : throw DigitalOceanCloudException.NotFound();

    private bool Locked(Droplet droplet) =>
        _actions.Values.Any(action => action.DropletId == droplet.Id && !action.Completed);

    private CloudAction Start(Droplet droplet, string type, DateTimeOffset now, Action<Droplet, DateTimeOffset> effect)
    {
        // In this stub every action lasts the same actionTime and always completes. Real actions
        // differ in length and can end as errored.
        var action = new CloudAction(++_lastId, droplet.Id, type, now, now + actionTime, effect);
        _actions[action.Id] = action;
        return action;
    }

    /// <summary>Completes the actions whose time has come, in the order they complete, and gives the time.</summary>
    private DateTimeOffset Settle()
    {
        DateTimeOffset now = time.GetUtcNow();
        foreach (CloudAction action in _actions.Values.Where(action => !action.Completed && action.CompletesAt <= now)
                     .OrderBy(action => action.CompletesAt).ToList())
        {
            action.Completed = true;
            if (_droplets.TryGetValue(action.DropletId, out Droplet? droplet)) action.Effect(droplet, action.CompletesAt);
        }

        return now;
    }

    private JsonObject Show(Droplet droplet)
    {
        // Addresses from the documentation ranges, told apart by the droplet's id.
        long host = droplet.Id % 250 + 1;
        var v6 = new JsonArray();
        if (droplet.Features.Contains("ipv6"))
            v6.Add(new JsonObject { ["ip_address"] = $"2001:db8::{host:x}", ["type"] = "public" });
        // This stub leaves out vcpus, created_at, snapshot_ids, vpc_uuid and other fields that a
        // real droplet carries.
        return new JsonObject
        {
            ["id"] = droplet.Id, ["name"] = droplet.Name, ["memory"] = droplet.Size.Memory,
            ["disk"] = droplet.Disk, ["locked"] = Locked(droplet), ["status"] = droplet.Status,
            ["features"] = new JsonArray([.. droplet.Features.Select(f => (JsonNode)f)]),
            ["image"] = droplet.Image.DeepClone(), ["size"] = Show(droplet.Size), ["size_slug"] = droplet.Size.Slug,
            ["networks"] = new JsonObject
            {
                ["v4"] = new JsonArray(new JsonObject { ["ip_address"] = $"203.0.113.{host}", ["type"] = "public" }),
                ["v6"] = v6,
            },
            ["region"] = new JsonObject { ["slug"] = droplet.Region.Slug, ["name"] = droplet.Region.Name },
            ["tags"] = new JsonArray([.. droplet.Tags.Select(tag => (JsonNode)tag)]),
        };
    }

    /// <summary>
    /// This stub leaves out completed_at, resource_id, resource_type and region, which real actions
    /// carry.
    /// </summary>
    private static JsonObject Show(CloudAction action) => new()
    {
        ["id"] = action.Id, ["status"] = action.Completed ? "completed" : "in-progress", ["type"] = action.Type,
        ["started_at"] = Stamp(action.StartedAt),
    };

    /// <summary>
    /// This stub leaves out regions and min_disk_size, which real snapshots report.
    /// </summary>
    private static JsonObject Show(Snapshot snapshot) => new()
    {
        ["id"] = snapshot.Id, ["name"] = snapshot.Name, ["created_at"] = Stamp(snapshot.CreatedAt),
        ["size_gigabytes"] = snapshot.SizeGigabytes, ["type"] = "snapshot",
    };
}
