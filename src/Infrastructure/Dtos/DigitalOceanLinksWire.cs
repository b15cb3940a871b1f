/*
 * Maps a JSON links object to a record with optional paging and action-link parts.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

internal sealed record DigitalOceanLinksWire(
    [property: JsonPropertyName("pages")] DigitalOceanPagesWire? Pages,
    [property: JsonPropertyName("actions")] IReadOnlyList<DigitalOceanActionLinkWire>? Actions);
