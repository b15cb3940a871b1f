using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>The droplet settings of a service, together with the location it is created in.</summary>
internal sealed record DigitalOceanSettings(
    string? Region,
    DigitalOceanDropletOptions Droplet,
    bool ResizeDisk)
{
    /// <summary>
    /// Resolves the product options, where an empty text keeps its default. Null when an option is not text that DigitalOcean accepts, so a creation over it is refused with the cause instead of being sent to fail.
    /// </summary>
    public static DigitalOceanSettings? Read(string? region, string? ipv6, string? monitoring, string? backups, string? vpcUuid, string? resizeDisk)
    {
        // Each option is checked in turn and the first unreadable one makes the whole result null.
        // Empty texts keep these defaults: ipv6 on, monitoring on, backups off, resize disk on, no
        // VPC.
        return TryFlag(ipv6, true, out var useIpv6)
            && TryFlag(monitoring, true, out var useMonitoring)
            && TryFlag(backups, false, out var useBackups)
            && TryFlag(resizeDisk, true, out var shouldResizeDisk)
            && TryVpc(vpcUuid, null, out var dropletVpc)
            ? new DigitalOceanSettings(
                string.IsNullOrWhiteSpace(region) ? null : region.Trim(),
                new DigitalOceanDropletOptions(useIpv6, useMonitoring, useBackups, dropletVpc),
                shouldResizeDisk)
            : null;
    }

    /// <summary>Uses the location chosen in the panel instead of the one configured in the product.</summary>
    public DigitalOceanSettings WithLocation(string? locationId)
    {
        // Null keeps the product's region; any other text replaces it, trimmed.
        return locationId is null ? this : this with { Region = locationId.Trim() };
    }

    /// <summary>
    /// Layers order options over a product fixed by the operator, so the payer can vary one feature without restating the rest. Null when an option is not valid text for that feature, so the creation is refused with the cause instead of being sent to fail.
    /// </summary>
    public DigitalOceanSettings? WithOptions(IReadOnlyDictionary<string, string>? options)
    {
        if (options is null)
        {
            return this;
        }

        var droplet = Droplet;
        // An absent key leaves the value null, which TryFlag and TryVpc treat as empty, so the
        // product's value stands.
        options.TryGetValue("ipv6", out var ipv6);
        options.TryGetValue("monitoring", out var monitoring);
        options.TryGetValue("backups", out var backups);
        options.TryGetValue("vpcUuid", out var vpcUuid);
        options.TryGetValue("resizeDisk", out var resizeDisk);
        // The fallbacks are this instance's values, so only the options actually given change
        // anything.
        if (TryFlag(ipv6, droplet.Ipv6, out var useIpv6)
            && TryFlag(monitoring, droplet.Monitoring, out var useMonitoring)
            && TryFlag(backups, droplet.Backups, out var useBackups)
            && TryFlag(resizeDisk, ResizeDisk, out var shouldResizeDisk)
            && TryVpc(vpcUuid, droplet.VpcUuid, out var dropletVpc))
        {
            return this with { Droplet = new DigitalOceanDropletOptions(useIpv6, useMonitoring, useBackups, dropletVpc), ResizeDisk = shouldResizeDisk };
        }

        return null;
    }

    /// <summary>Fallback when the text is empty; false when it does not name a true or a false.</summary>
    private static bool TryFlag(string? text, bool fallback, out bool value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = fallback;

            return true;
        }

        // Only "true" or "false" are accepted, in any case; "1", "yes" or "on" make the result
        // null.
        return bool.TryParse(text.Trim(), out value);
    }

    /// <summary>
    /// The network a service is read over, which has to be DigitalOcean's uuid. An empty text keeps the fallback, kept apart from an unreadable text that is refused instead of folding into it.
    /// </summary>
    private static bool TryVpc(string? text, string? fallback, out string? vpc)
    {
        // Assigned before the checks so the out value is set on every path.
        vpc = fallback;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        if (!Guid.TryParseExact(text.Trim(), "D", out var uuid))
        {
            return false;
        }

        // Rewritten in the hyphenated 36-character form, lower case, so an upper-case uuid is sent
        // in the same shape.
        vpc = uuid.ToString("D", CultureInfo.InvariantCulture);

        return true;
    }
}
