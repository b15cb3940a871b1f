using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>
/// Envelope wrapping the firewall object on responses:
/// <c>{"firewall": {...}}</c>.
/// </summary>
/// <param name="Firewall">Inner firewall object.</param>
internal sealed record DigitalOceanFirewallEnvelopeWire(
    [property: JsonPropertyName("firewall")] DigitalOceanFirewallWire? Firewall);

/// <summary>
/// Request body for <c>POST /v2/firewalls</c> and <c>PUT /v2/firewalls/{id}</c>.
///
/// <para>
/// Wire shape is the canonical create / replace request from the DigitalOcean
/// API: top-level <c>name</c> + four arrays (rules + attachment lists). All
/// four arrays are emitted as <c>[]</c> when empty rather than omitted.
/// </para>
/// </summary>
/// <param name="Name">Firewall name.</param>
/// <param name="InboundRules">Ingress rules to set on the firewall.</param>
/// <param name="OutboundRules">Egress rules to set on the firewall.</param>
/// <param name="DropletIds">Droplet ids to attach. May be empty.</param>
/// <param name="Tags">Tag names to attach. May be empty.</param>
internal sealed record DigitalOceanFirewallBodyWire(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("inbound_rules")] IReadOnlyList<DigitalOceanFirewallRuleWire> InboundRules,
    [property: JsonPropertyName("outbound_rules")] IReadOnlyList<DigitalOceanFirewallRuleWire> OutboundRules,
    [property: JsonPropertyName("droplet_ids")] IReadOnlyList<long> DropletIds,
    [property: JsonPropertyName("tags")] IReadOnlyList<string> Tags);

/// <summary>
/// Per-endpoint scope nested inside <see cref="DigitalOceanFirewallRuleWire"/>.
/// A firewall rule's source or destination is given by an address list,
/// droplet tags, or load balancers; fields that are <c>null</c> are left
/// off the wire when serialising.
///
/// <para>
/// This type permits any combination of the three fields; validation is the
/// adapter's concern.
/// </para>
/// </summary>
/// <param name="Addresses">CIDR / hostname address list, or null when scoped by tag / load balancer.</param>
/// <param name="Tags">Droplet tags, or null when scoped by address list / load balancer.</param>
/// <param name="LoadBalancerUids">Load balancer UIDs, or null when scoped by address list / tag.</param>
internal sealed record DigitalOceanFirewallEndpointWire(
    [property: JsonPropertyName("addresses")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Addresses,
    [property: JsonPropertyName("tags")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Tags,
    [property: JsonPropertyName("load_balancer_uids")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? LoadBalancerUids);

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
