using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>
/// Standard DigitalOcean error envelope shape: <c>{"id":"not_found"}</c> or
/// <c>{"id":"unprocessable_entity"}</c> mapped to read failures we surface via
/// exceptions. <see cref="Id"/> alone is enough for our use —
/// DigitalOcean's richer envelope carries additional <c>message</c> /
/// <c>request_id</c> fields, which this shape does not bind.
/// </summary>
internal sealed record DigitalOceanErrorWire(
    [property: JsonPropertyName("id")] string Id);
