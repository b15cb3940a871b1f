/*
 * Maps a JSON meta object whose optional total count stays null when absent.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

internal sealed record DigitalOceanMetaWire(
    [property: JsonPropertyName("total")] int? Total);
