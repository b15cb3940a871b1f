using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

/// <summary>The answers that carry one action as their whole body.</summary>
internal sealed record DigitalOceanActionEnvelopeWire([property: JsonPropertyName("action")] DigitalOceanActionWire Action);
