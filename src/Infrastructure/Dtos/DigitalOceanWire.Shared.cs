/*
 * Records that map DigitalOcean API JSON bodies to C# with System.Text.Json, binding each property
 * to its snake_case field through JsonPropertyName. Reply records wrap single droplets, droplet
 * lists with links and meta, and action lists, and the create-droplet request hides its user data
 * from ToString.
 */
namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

using System.Collections.Generic;
using System.Text.Json.Serialization;

internal sealed record DigitalOceanActionsWire(
    [property: JsonPropertyName("actions")] IReadOnlyList<DigitalOceanActionWire> Actions);

internal sealed record DigitalOceanActionWire(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("started_at")] string StartedAt);

/// <summary>
/// Body for creating a droplet; a null VpcUuid leaves vpc_uuid out of the JSON instead of writing
/// null.
/// </summary>
internal sealed record DigitalOceanCreateDropletWire(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("size")] string Size,
    [property: JsonPropertyName("image")] string Image,
    [property: JsonPropertyName("tags")] IReadOnlyList<string> Tags,
    [property: JsonPropertyName("ipv6")] bool Ipv6,
    [property: JsonPropertyName("monitoring")] bool Monitoring,
    [property: JsonPropertyName("backups")] bool Backups,
    [property: JsonPropertyName("vpc_uuid"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? VpcUuid,
    [property: JsonPropertyName("user_data")] string UserData)
{
    /// <summary>
    /// Replaces the record's default member listing, so ToString shows only Name and a masked
    /// UserData and leaves the other properties out.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Name = ").Append(Name);
        builder.Append(", UserData = ***");
        return true;
    }
}

internal sealed record DigitalOceanCreateReplyWire(
    [property: JsonPropertyName("droplet")] DigitalOceanDropletWire Droplet,
    [property: JsonPropertyName("links")] DigitalOceanLinksWire Links);

internal sealed record DigitalOceanDropletEnvelopeWire(
    [property: JsonPropertyName("droplet")] DigitalOceanDropletWire Droplet);

/// <summary>
/// Transfer is nullable, so a missing or null transfer field deserializes as null.
/// </summary>
internal sealed record DigitalOceanDropletSizeWire(
    [property: JsonPropertyName("transfer")] double? Transfer);

internal sealed record DigitalOceanDropletsWire(
    [property: JsonPropertyName("droplets")] IReadOnlyList<DigitalOceanDropletWire> Droplets,
    [property: JsonPropertyName("links")] DigitalOceanLinksWire Links,
    [property: JsonPropertyName("meta")] DigitalOceanMetaWire Meta);
