/*
 * Maps a nested JSON metrics reply: data holds result series, each with string labels and rows of
 * values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

internal sealed record DigitalOceanMetricsWire(
    [property: JsonPropertyName("data")] DigitalOceanMetricsDataWire? Data);

internal sealed record DigitalOceanMetricsDataWire(
    [property: JsonPropertyName("result")] IReadOnlyList<DigitalOceanMetricSeriesWire>? Result);

/// <summary>
/// Each value row is kept as raw JsonElement items, so entries of mixed JSON kinds need no fixed
/// type.
/// </summary>
internal sealed record DigitalOceanMetricSeriesWire(
    [property: JsonPropertyName("metric")] IReadOnlyDictionary<string, string>? Metric,
    [property: JsonPropertyName("values")] IReadOnlyList<IReadOnlyList<JsonElement>>? Values);
