using System.Globalization;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;

/// <summary>Turns the decoded wire answers into domain objects.</summary>
internal static class DigitalOceanWireMapper
{
    private const string AvailableImage = "available";
    private const string SnapshotImage = "snapshot";
    private const int SampleLength = 2;
    private const int ValueIndex = 1;

    /// <summary>The droplet the answer describes.</summary>
    public static DigitalOceanDroplet ToDroplet(DigitalOceanDropletWire? wire)
    {
        if (wire is null
            || wire.Id <= 0
            || string.IsNullOrEmpty(wire.Name)
            || string.IsNullOrEmpty(wire.SizeSlug))
        {
            throw new DigitalOceanApiException(
                DigitalOceanApiFailureKind.InvalidAnswer,
                "the answer holds a droplet without an id, a name or a size");
        }

        return new DigitalOceanDroplet(
            wire.Id,
            wire.Name,
            DigitalOceanDropletStatuses.Parse(wire.Status),
            wire.SizeSlug,
            wire.Tags ?? Array.Empty<string>(),
            wire.Locked ?? false,
            FirstPublic(wire.Networks?.V4, DigitalOceanAddresses.Ipv4),
            FirstPublic(wire.Networks?.V6, DigitalOceanAddresses.Ipv6),
            DigitalOceanSizes.MegabytesToBytes(wire.Memory),
            DigitalOceanSizes.GigabytesToBytes(wire.Disk),
            DigitalOceanSizes.TerabytesToBytes(wire.Size?.Transfer));
    }

    /// <summary>The ordering plan a catalogue size offers, or no plan when the size is not available
    /// or not offered in the given location.</summary>
    public static VirtualServerPlan? ToPlan(DigitalOceanSizeWire wire, string? region)
    {
        // An Available flag that is missing counts as not available.
        if (string.IsNullOrEmpty(wire.Slug) || wire.Available != true)
        {
            return null;
        }

        // A null region means no location filter. With a region given, a size whose region list is
        // missing is dropped, and the codes are compared case-sensitively.
        if (region is not null && (wire.Regions?.Contains(region, StringComparer.Ordinal)) != true)
        {
            return null;
        }

        return new VirtualServerPlan(
            wire.Slug,
            wire.Vcpus,
            DigitalOceanSizes.MegabytesToBytes(wire.Memory),
            DigitalOceanSizes.GigabytesToBytes(wire.Disk));
    }

    /// <summary>The catalogue image a public, available image row offers, or no image otherwise.</summary>
    public static VirtualServerImage? ToImage(DigitalOceanImageWire wire)
    {
        // The status must equal "available" exactly, case included.
        if (string.IsNullOrEmpty(wire.Slug) || wire.Public != true || wire.Status != AvailableImage)
        {
            return null;
        }

        return new VirtualServerImage(wire.Slug, DisplayName(wire));
    }

    /// <summary>One page of droplets, with the page that holds the rest when the answer names it.</summary>
    public static DigitalOceanPage<DigitalOceanDroplet> ToDropletPage(DigitalOceanDropletsWire wire, int page)
    {
        // A droplet that fails validation throws from ToDroplet, so one bad row fails the whole
        // page. The other page mappers drop such rows instead.
        return new DigitalOceanPage<DigitalOceanDroplet>(
            (wire.Droplets ?? Array.Empty<DigitalOceanDropletWire>()).Select(ToDroplet).ToList(),
            NextPage(wire.Links, page),
            wire.Meta?.Total);
    }

    /// <summary>One page of sizes, the available ones offered in the given location resolved to plans.</summary>
    public static DigitalOceanPage<VirtualServerPlan> ToPlanPage(DigitalOceanSizesWire wire, int page, string? region)
    {
        return new DigitalOceanPage<VirtualServerPlan>(
            (wire.Sizes ?? Array.Empty<DigitalOceanSizeWire>())
            .Select(size => ToPlan(size, region))
            .OfType<VirtualServerPlan>()
            .ToList(),
            NextPage(wire.Links, page),
            wire.Meta?.Total);
    }

    /// <summary>The catalogue location a region row offers, when its code and display name are worth catalogue.</summary>
    public static VirtualServerLocation? ToLocation(DigitalOceanRegionWire wire)
    {
        string? slug = wire.Slug;
        if (slug is not null && DigitalOceanSlugs.IsValid(slug)
            && !string.IsNullOrWhiteSpace(wire.Name)
            && wire.Available is true)
        {
            return new VirtualServerLocation(slug, wire.Name);
        }

        return null;
    }

    /// <summary>One page of regions, resolved down to the addressable ones, with the page that holds the rest when the answer names it.</summary>
    public static DigitalOceanPage<VirtualServerLocation> ToLocationPage(DigitalOceanRegionsWire wire, int page)
    {
        return new DigitalOceanPage<VirtualServerLocation>(
            (wire.Regions ?? Array.Empty<DigitalOceanRegionWire>())
            .Select(ToLocation)
            .OfType<VirtualServerLocation>()
            .ToList(),
            NextPage(wire.Links, page),
            wire.Meta?.Total);
    }

    /// <summary>One page of sizes, left as the wire holds them, with the page that holds the rest when
    /// the answer names it.</summary>
    public static DigitalOceanPage<DigitalOceanSizeWire> ToSizeWirePage(DigitalOceanSizesWire wire, int page)
    {
        return new DigitalOceanPage<DigitalOceanSizeWire>(
            (wire.Sizes ?? Array.Empty<DigitalOceanSizeWire>()).Where(static size => size is not null).ToList(),
            NextPage(wire.Links, page),
            wire.Meta?.Total);
    }

    /// <summary>One page of images, the usable base ones resolved to catalogue images.</summary>
    public static DigitalOceanPage<VirtualServerImage> ToImagePage(DigitalOceanImagesWire wire, int page)
    {
        return new DigitalOceanPage<VirtualServerImage>(
            (wire.Images ?? Array.Empty<DigitalOceanImageWire>())
            .Select(ToImage)
            .OfType<VirtualServerImage>()
            .ToList(),
            NextPage(wire.Links, page),
            wire.Meta?.Total);
    }

    /// <summary>The snapshot one image row describes, when the row is a snapshot with an id and a name.</summary>
    public static DigitalOceanSnapshot? ToSnapshot(DigitalOceanSnapshotWire wire)
    {
        // Rows of any type other than "snapshot" are dropped, as are rows without a positive id or
        // with a blank name.
        if (wire.Type != SnapshotImage || wire.Id <= 0 || string.IsNullOrWhiteSpace(wire.Name))
        {
            return null;
        }

        return new DigitalOceanSnapshot(
            wire.Id,
            wire.Name,
            DateTimeOffset.TryParse(wire.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset createdAt)
                ? createdAt
                : null,
            DigitalOceanSizes.FractionalGigabytesToBytes(wire.SizeGigabytes));
    }

    /// <summary>One page of snapshots, the non-snapshot rows of the union filtered out.</summary>
    public static DigitalOceanPage<DigitalOceanSnapshot> ToSnapshotPage(DigitalOceanSnapshotsWire wire, int page)
    {
        return new DigitalOceanPage<DigitalOceanSnapshot>(
            (wire.Snapshots ?? Array.Empty<DigitalOceanSnapshotWire>()).Select(ToSnapshot).OfType<DigitalOceanSnapshot>().ToList(),
            NextPage(wire.Links, page),
            wire.Meta?.Total);
    }

    /// <summary>The rebuild actions an answer reports since the given instant; an action whose start
    /// cannot be read is kept.</summary>
    public static IReadOnlyList<DigitalOceanStartedAction> ToRebuilds(DigitalOceanActionsWire wire, DateTimeOffset since)
    {
        // The boundary is inclusive: an action started exactly at since is kept. Rows without a
        // positive id or with a type other than "rebuild" are dropped.
        return (wire.Actions ?? Array.Empty<DigitalOceanActionWire>())
            .Where(action => action.Id > 0
                && action.Type == "rebuild" && (!DateTimeOffset.TryParse(
                    action.StartedAt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out DateTimeOffset started) || started >= since))
            .Select(action => new DigitalOceanStartedAction(
                action.Id,
                DigitalOceanActionStates.Parse(action.Status)))
            .ToList();
    }

    /// <summary>The series a Prometheus answer of a range query carries, each with its first and last
    /// value. A result row whose first or last sample cannot be read is left out.</summary>
    public static IReadOnlyList<DigitalOceanMetricSeries> ToSeries(DigitalOceanMetricsWire wire, string labelName)
    {
        List<DigitalOceanMetricSeries> series = [];
        foreach (DigitalOceanMetricSeriesWire result in wire.Data?.Result ?? Array.Empty<DigitalOceanMetricSeriesWire>())
        {
            IReadOnlyList<IReadOnlyList<JsonElement>>? values = result.Values;
            // With a single sample, the first and last values both come from the same pair. An
            // unreadable sample in the middle does not drop the series, because only the ends are
            // checked.
            if (values is not { Count: > 0 }
                || SampleOf(values[0]) is not { } first
                || SampleOf(values[^1]) is not { } last)
            {
                continue;
            }

            // A result without the asked label, or without any metric labels, gets a null name and
            // is still kept.
            series.Add(new DigitalOceanMetricSeries(result.Metric?.GetValueOrDefault(labelName), first, last));
        }

        return series;
    }

    private static double? SampleOf(IReadOnlyList<JsonElement> sample)
    {
        // A Prometheus range sample is a pair of [timestamp, "value"], with the value sent as a
        // string. Any other shape, or a non-string value, reads as no sample.
        if (sample.Count != SampleLength || sample[ValueIndex].ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // Text that parses to NaN or an infinity is rejected as well, so a series never carries a
        // non-finite first or last value.
        return double.TryParse(sample[ValueIndex].GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
               && double.IsFinite(value)
            ? value
            : null;
    }

    /// <summary>The page after the one asked for, when the answer carries a next link.</summary>
    public static int? NextPage(DigitalOceanLinksWire? links, int page)
    {
        // Only the presence of a next link counts; its URL is never read. Page 3 with a next link
        // gives 4, and a missing or empty link gives null, which ends the paging.
        return string.IsNullOrEmpty(links?.Pages?.Next) ? null : page + 1;
    }

    private static string? FirstPublic(IReadOnlyList<DigitalOceanNetworkWire>? networks, Func<string, string?> parse)
    {
        // Only public networks are looked at. An address that the parser rejects is skipped, and
        // the next public one is tried.
        return (networks ?? Array.Empty<DigitalOceanNetworkWire>())
            .Where(static network => network.Type == DigitalOceanAddresses.PublicType)
            .Select(network => parse(network.IpAddress))
            .FirstOrDefault(static address => address is not null);
    }

    private static string DisplayName(DigitalOceanImageWire wire)
    {
        IEnumerable<string?> parts = new[] { wire.Distribution, wire.Name }.Where(static part => !string.IsNullOrWhiteSpace(part));
        string joined = string.Join(' ', parts);
        // A distribution of "A" and a name of "B" give "A B". When both are blank the slug is
        // used, which ToImage always has. Otherwise the result is an empty string.
        return joined.Length == 0 ? wire.Slug ?? string.Empty : joined;
    }
}
