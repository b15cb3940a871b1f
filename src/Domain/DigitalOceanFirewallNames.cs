using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>
/// The names the plugin gives the Firewalls it manages.
/// </summary>
internal static class DigitalOceanFirewallNames
{
    /// <summary>
    /// The prefix marking a Firewall as plugin-managed.
    /// </summary>
    public const string ServicePrefix = "hostpanel-";

    /// <summary>
    /// The name the plugin gives the Firewall of the given managed service.
    /// </summary>
    /// <param name="serviceId">The managed service identifier.</param>
    /// <returns>
    /// The prefix followed by the identifier, formatted with the invariant culture.
    /// </returns>
    public static string ForService(int serviceId) => ServicePrefix + serviceId.ToString(CultureInfo.InvariantCulture);
}
