namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>
/// A backup of a droplet as the panel records one, where the id belongs to DigitalOcean, the name is the one the panel gave when it was taken, and the size is declared rather than measured, absent when it was not reported.
/// </summary>
internal sealed record DigitalOceanSnapshot(
    long Id,
    string Name,
    DateTimeOffset? CreatedAt,
    long? SizeBytes);
