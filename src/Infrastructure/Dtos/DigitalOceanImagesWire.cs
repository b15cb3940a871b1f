/*
 * Holds one image list response: the images array next to its links and meta objects.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>
/// A null Images means the key was absent or null, which is not the same as an empty list.
/// </summary>
internal sealed record DigitalOceanImagesWire(
    [property: JsonPropertyName("images")] IReadOnlyList<DigitalOceanImageWire>? Images,
    [property: JsonPropertyName("links")] DigitalOceanLinksWire? Links,
    [property: JsonPropertyName("meta")] DigitalOceanMetaWire? Meta);
