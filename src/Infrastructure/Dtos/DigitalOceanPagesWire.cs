/*
 * Maps a JSON pages object whose next field may be null or absent.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

internal sealed record DigitalOceanPagesWire(
    [property: JsonPropertyName("next")] string? Next);
