/*
 * Maps a JSON rebuild action with a type string and a numeric image field.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>
/// Image is a non-nullable long, so it is always written as a number, never null.
/// </summary>
internal sealed record DigitalOceanRebuildActionWire(
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("image")] long Image);
