using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>
/// Wire shape for one droplet. Field names track <c>/v2/droplets/{id}</c>
/// exactly — snake_case on the JSON side, PascalCase on the C# side via
/// <see cref="JsonPropertyNameAttribute"/>. Keeping the wire shape
/// distinct from the domain
/// <c>DigitalOceanDroplet</c> lets the adapter rename or reshape the
/// domain type without breaching the API contract.
/// </summary>
/// <param name="Id">Numeric DigitalOcean id; never reused.</param>
/// <param name="Name">Operator-visible name (also the DNS suffix).</param>
/// <param name="Status">`new` / `off` / `active` / `archive`.</param>
/// <param name="SizeSlug">Paid-tier slug (`s-1vcpu-1gb`, `g-2vcpu-8gb`, …).</param>
/// <param name="Tags">Operator-applied tags.</param>
/// <param name="Locked">Payment-block + provider abuse-suspend flag.</param>
/// <param name="Memory">Live RAM in mb. Null while provisioning.</param>
/// <param name="Disk">Root disk in gb. Null while provisioning.</param>
/// <param name="Networks">Networks object; null on a 'new' droplet.</param>
/// <param name="Size">Nested plan details; null on a 'new' droplet.</param>
internal sealed record DigitalOceanDropletWire(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("size_slug")] string SizeSlug,
    [property: JsonPropertyName("tags")] IReadOnlyList<string> Tags,
    [property: JsonPropertyName("locked")] bool? Locked,
    [property: JsonPropertyName("memory")] long? Memory,
    [property: JsonPropertyName("disk")] long? Disk,
    [property: JsonPropertyName("networks")] DigitalOceanNetworksWire? Networks,
    [property: JsonPropertyName("size")] DigitalOceanDropletSizeWire? Size);
