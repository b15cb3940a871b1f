using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>
/// A Firewall as a read returns it, reduced to what the plugin reasons about.
/// </summary>
/// <param name="Id">The Firewall identifier.</param>
/// <param name="Name">The Firewall name.</param>
/// <param name="DropletIds">The Droplets the Firewall applies to.</param>
/// <param name="Rules">The rules the Firewall carries.</param>
internal sealed record DigitalOceanFirewall(
    string Id,
    string Name,
    IReadOnlyList<long> DropletIds,
    DigitalOceanFirewallRuleSet Rules);
