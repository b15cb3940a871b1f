namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// Snapshot object as serialised by the DigitalOcean API.
/// </summary>
/// <param name="Id">The snapshot identifier.</param>
/// <param name="Name">The snapshot name.</param>
/// <param name="CreatedAt">The creation timestamp.</param>
/// <param name="SizeGigabytes">Size on disk in GB.</param>
/// <param name="Type">The object type.</param>
internal sealed record DigitalOceanSnapshotWire(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("size_gigabytes")] double? SizeGigabytes,
    [property: JsonPropertyName("type")] string? Type);
