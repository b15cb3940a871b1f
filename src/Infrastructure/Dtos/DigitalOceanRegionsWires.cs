using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>Wire shape for <c>GET /v2/regions</c> response.</summary>
internal sealed record DigitalOceanRegionsWire(
    [property: JsonPropertyName("regions")] IReadOnlyList<DigitalOceanRegionWire> Regions,
    [property: JsonPropertyName("links")] DigitalOceanLinksWire Links,
    [property: JsonPropertyName("meta")] DigitalOceanMetaWire Meta);

/// <summary>One region entry.</summary>
internal sealed record DigitalOceanRegionWire(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("available")] bool? Available);
