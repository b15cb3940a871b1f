namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>One parsed answer to a droplet's performance document: what was usable, and what counted as unusable.</summary>
/// <param name="CpuPercent">The CPU use in the most recent sample, when that sample was usable.</param>
/// <param name="MemoryTotalBytes">How much memory the kernel has, when that sample was usable.</param>
/// <param name="MemoryAvailableBytes">How much of it could be given out without reclaiming, when that sample was usable.</param>
internal sealed record DigitalOceanReadings(
    double? CpuPercent,
    long? MemoryTotalBytes,
    long? MemoryAvailableBytes)
{
    /// <summary>How much memory is in use: what the kernel reports as total less what it can give out without reclaiming.</summary>
    ///
    /// <returns>The bytes in use, or none unless both are known and not contradictory.</returns>
    public long? MemoryUsedBytes =>
        MemoryTotalBytes is { } total && MemoryAvailableBytes is { } available && available <= total
            ? total - available
            : null;
}
