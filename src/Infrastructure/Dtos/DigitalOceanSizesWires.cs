using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>Wire shape for <c>GET /v2/sizes</c> response.</summary>
internal sealed record DigitalOceanSizesWire(
    [property: JsonPropertyName("sizes")] IReadOnlyList<DigitalOceanSizeWire> Sizes,
    [property: JsonPropertyName("links")] DigitalOceanLinksWire Links,
    [property: JsonPropertyName("meta")] DigitalOceanMetaWire Meta);

/// <summary>One size entry. Numeric fields are nullable; per-region availability lives in <see cref="Regions"/>.</summary>
internal sealed record DigitalOceanSizeWire(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("vcpus")] int? Vcpus,
    [property: JsonPropertyName("memory")] long? Memory,
    [property: JsonPropertyName("disk")] long? Disk,
    [property: JsonPropertyName("available")] bool? Available,
    [property: JsonPropertyName("regions")] IReadOnlyList<string> Regions);
