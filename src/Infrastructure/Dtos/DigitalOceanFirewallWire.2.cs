using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>
/// Droplet ids bind as long. Nothing here is skipped on write, so unset members go out as JSON
/// null.
/// </summary>
internal sealed record DigitalOceanFirewallWire(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("droplet_ids")]
    IReadOnlyList<long>? DropletIds,
    [property: JsonPropertyName("inbound_rules")]
    IReadOnlyList<DigitalOceanFirewallRuleWire>? InboundRules,
    [property: JsonPropertyName("outbound_rules")]
    IReadOnlyList<DigitalOceanFirewallRuleWire>? OutboundRules);
