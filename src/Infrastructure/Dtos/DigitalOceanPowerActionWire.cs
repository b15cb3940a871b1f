/*
 * Maps a JSON power action object that carries only a nullable type string.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

internal sealed record DigitalOceanPowerActionWire(
    [property: JsonPropertyName("type")] string? Type);
