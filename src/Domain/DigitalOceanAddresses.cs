namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

using System.Net;
using System.Net.Sockets;

/// <summary>
/// Validation of addresses the API reported. An address is accepted only when it parses
/// as an address of the expected family; anything else yields <see langword="null"/>.
/// </summary>
internal static class DigitalOceanAddresses
{
    /// <summary>
    /// The address type identifying a public address.
    /// </summary>
    public const string PublicType = "public";

    private const int Ipv4DotCount = 3;

    /// <summary>
    /// Validates an IPv4 address.
    /// </summary>
    /// <param name="text">The text to validate.</param>
    /// <returns>The normalised text, or <see langword="null"/> when it is not an IPv4 address.</returns>
    public static string? Ipv4(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Count(character => character == '.') != Ipv4DotCount)
        {
            return null;
        }

        return IPAddress.TryParse(text, out var address) &&
               address.AddressFamily == AddressFamily.InterNetwork
            ? address.ToString()
            : null;
    }

    /// <summary>
    /// Validates an IPv6 address.
    /// </summary>
    /// <param name="text">The text to validate.</param>
    /// <returns>The normalised text, or <see langword="null"/> when it is not an IPv6 address.</returns>
    public static string? Ipv6(string? text)
    {
        // A '%' introduces a scope id such as "fe80::1%2", and such text is refused.
        if (string.IsNullOrWhiteSpace(text) || text.Contains('%'))
        {
            return null;
        }

        // The returned text is the parsed form, so "2001:DB8:0:0::1" comes back as "2001:db8::1".
        return IPAddress.TryParse(text, out var address) &&
               address.AddressFamily == AddressFamily.InterNetworkV6
            ? address.ToString()
            : null;
    }
}
