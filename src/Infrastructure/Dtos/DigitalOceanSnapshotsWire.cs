using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>Wire shape for <c>GET /v2/snapshots</c> response.</summary>
internal sealed record DigitalOceanSnapshotsWire(
    [property: JsonPropertyName("snapshots")] IReadOnlyList<DigitalOceanSnapshotWire> Snapshots,
    [property: JsonPropertyName("links")] DigitalOceanLinksWire Links,
    [property: JsonPropertyName("meta")] DigitalOceanMetaWire Meta);
