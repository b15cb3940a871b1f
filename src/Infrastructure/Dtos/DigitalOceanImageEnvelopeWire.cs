/*
 * Unwraps a JSON body whose top-level "image" key holds one image object.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

internal sealed record DigitalOceanImageEnvelopeWire(
    [property: JsonPropertyName("image")] DigitalOceanImageWire? Image);
