using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>An action an answer links to, with its id and its relation.</summary>
internal sealed record DigitalOceanActionLinkWire(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("rel")] string? Rel);
