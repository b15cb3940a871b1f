namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>One series a metrics answer reports: its label, and the first and last readings it holds.</summary>
internal sealed record DigitalOceanMetricSeries(string Label, double First, double Last);
