/*
 * Maps JSON network lists split into IPv4 and IPv6 entries, each an address with a type string.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

internal sealed record DigitalOceanNetworksWire(
    [property: JsonPropertyName("v4")] IReadOnlyList<DigitalOceanNetworkWire>? V4,
    [property: JsonPropertyName("v6")] IReadOnlyList<DigitalOceanNetworkWire>? V6);

/// <summary>
/// Both lists use this record, and both of its fields may be null.
/// </summary>
internal sealed record DigitalOceanNetworkWire(
    [property: JsonPropertyName("ip_address")] string? IpAddress,
    [property: JsonPropertyName("type")] string? Type);
