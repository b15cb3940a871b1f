using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>The tag the plugin puts on the droplets it creates, which is what gives a droplet back to its service when the panel's record of the droplet or the order is lost.</summary>
internal static class DigitalOceanTags
{
    public const string ServicePrefix = "hostpanel-service-";

    /// <summary>The tag of a service, the one place the text of the tag is assembled.</summary>
    public static string ForService(int serviceId)
    {
        // Invariant digits keep the tag independent of the server's culture, so service 42 always
        // gives "hostpanel-service-42".
        return ServicePrefix + serviceId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>True when the tags carry the one of the service.</summary>
    public static bool IsOwnedBy(IReadOnlyList<string> tags, int serviceId)
    {
        // An exact ordinal match, so "hostpanel-service-420" does not count as service 42, and a
        // tag differing in case does not count either.
        return tags.Contains(ForService(serviceId), StringComparer.Ordinal);
    }

    /// <summary>The service a droplet belongs to read off its tags, absent when there is no such tag or the text after the prefix is not a number.</summary>
    public static int? ServiceIdOf(IReadOnlyList<string> tags)
    {
        foreach (var tag in tags)
        {
            // With NumberStyles.None a sign, a space or a separator fails the parse and the tag is
            // skipped, as is a number beyond int. The first tag that parses wins.
            if (tag.StartsWith(ServicePrefix, StringComparison.Ordinal)
                && int.TryParse(tag.AsSpan(ServicePrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            {
                return id;
            }
        }

        return null;
    }
}
