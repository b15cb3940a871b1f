using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>Body for a droplet resize action.</summary>
internal sealed record DigitalOceanResizeActionWire(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("size")] string Size,
    [property: JsonPropertyName("disk")] bool Disk);
