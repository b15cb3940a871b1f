/*
 * Holds one firewall list response: the firewalls array next to its links and meta objects.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>
/// A null Firewalls means the key was absent or null, which is not the same as an empty list.
/// </summary>
internal sealed record DigitalOceanFirewallsWire(
    [property: JsonPropertyName("firewalls")] IReadOnlyList<DigitalOceanFirewallWire>? Firewalls,
    [property: JsonPropertyName("links")] DigitalOceanLinksWire? Links,
    [property: JsonPropertyName("meta")] DigitalOceanMetaWire? Meta);
