/*
 * Maps one firewall rule to and from JSON. Action, sources and destinations are left out of the
 * output when they are null, while protocol and ports carry no ignore condition, so how their
 * nulls are written depends on the serializer options.
 */
using System;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>
/// Each member is nullable, so a key missing from the JSON reads as null rather than failing.
/// </summary>
internal sealed record DigitalOceanFirewallRuleWire(
    [property: JsonPropertyName("protocol")] string? Protocol,
    [property: JsonPropertyName("ports")] string? Ports,
    [property: JsonPropertyName("action"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Action,
    [property: JsonPropertyName("sources"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DigitalOceanFirewallEndpointWire? Sources,
    [property: JsonPropertyName("destinations"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DigitalOceanFirewallEndpointWire? Destinations);
