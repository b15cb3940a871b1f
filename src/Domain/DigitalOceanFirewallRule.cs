using System;
using System.Collections.Generic;
using System.Linq;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>
/// A Firewall rule: an exact port-and-protocol match and the CIDR ranges allowed to use it.
/// </summary>
internal sealed record DigitalOceanFirewallRule(
    DigitalOceanFirewallProtocol Protocol,
    string Ports,
    IReadOnlyList<string> Addresses)
{
    /// <summary>
    /// Determines whether the rule names the same port, protocol and addresses as the other.
    /// </summary>
    /// <param name="other">The rule to compare against.</param>
    /// <returns>Whether the two match; addresses are compared in order and case-insensitively.</returns>
    public bool IsSameAs(DigitalOceanFirewallRule other) => Protocol == other.Protocol
                                                            && string.Equals(Ports, other.Ports, StringComparison.Ordinal)
                                                            && Addresses.SequenceEqual(
                                                                other.Addresses,
                                                                StringComparer.OrdinalIgnoreCase);
}
