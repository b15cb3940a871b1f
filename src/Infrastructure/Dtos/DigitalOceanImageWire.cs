/*
 * Reads an image's slug, name, distribution, public flag and status from JSON, and every field is
 * nullable.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>
/// Public is bool? so a missing key stays distinct from an explicit false.
/// </summary>
internal sealed record DigitalOceanImageWire(
    [property: JsonPropertyName("slug")] string? Slug,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("distribution")] string? Distribution,
    [property: JsonPropertyName("public")] bool? Public,
    [property: JsonPropertyName("status")] string? Status);
