using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>Body for a droplet snapshot action.</summary>
internal sealed record DigitalOceanSnapshotActionWire(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("name")] string Name);
