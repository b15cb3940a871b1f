/*
 * Records that System.Text.Json maps to and from tag JSON by the snake_case names in their
 * JsonPropertyName attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

internal sealed record DigitalOceanTagEnvelopeWire([property: JsonPropertyName("tag")] DigitalOceanTagWire Tag);

/// <summary>
/// Holds the "resources" array, each entry pairing a resource id with its type.
/// </summary>
internal sealed record DigitalOceanTagResourcesWire([property: JsonPropertyName("resources")] IReadOnlyList<DigitalOceanTagResourceWire> Resources);

internal sealed record DigitalOceanTagResourceWire(
    [property: JsonPropertyName("resource_id")] string ResourceId,
    [property: JsonPropertyName("resource_type")] string ResourceType);

internal sealed record DigitalOceanTagWire([property: JsonPropertyName("name")] string Name);
