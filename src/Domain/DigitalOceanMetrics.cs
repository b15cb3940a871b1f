namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>What a droplet's metrics answer means once it is read.</summary>
/// <remarks>
/// CPU utilisation comes from the cumulative counters of the CPU modes: the share of the elapsed
/// time not spent in the idle mode.
/// </remarks>
internal static class DigitalOceanMetrics
{
    /// <summary>The mode a CPU spends idle time in.</summary>
    public const string IdleMode = "idle";

    /// <summary>The utilisation of a fully loaded CPU.</summary>
    private const double FullLoad = 100d;

    /// <summary>The precision a utilisation is reported in.</summary>
    private const int LoadDecimals = 2;

    /// <summary>The utilisation the CPU modes measured over the window, or <c>null</c> when it cannot be read.</summary>
    /// <remarks>
    /// It is <c>null</c> when no idle mode is reported, when any mode's counter went backwards, or
    /// when no time elapsed across the modes.
    /// </remarks>
    public static double? CpuPercent(IReadOnlyList<DigitalOceanMetricSeries> modes)
    {
        var idle = modes.FirstOrDefault(mode => mode.Label == IdleMode);
        // A counter that went backwards would make the idle share meaningless.
        if (idle is null || modes.Any(mode => mode.Last < mode.First))
        {
            return null;
        }

        // Elapsed time sums every mode, idle included. Idle rising 90, user 8 and system 2 gives
        // 100 elapsed and a utilisation of (1 - 90 / 100) * 100 = 10.
        var elapsed = modes.Sum(mode => mode.Last - mode.First);
        if (elapsed <= 0)
        {
            return null;
        }

        var busy = (1 - (idle.Last - idle.First) / elapsed) * FullLoad;

        return Math.Round(Math.Clamp(busy, 0, FullLoad), LoadDecimals);
    }

    /// <summary>The latest byte count of a single series, or <c>null</c> when there is not exactly one series or its reading is not valid.</summary>
    public static long? LatestBytes(IReadOnlyList<DigitalOceanMetricSeries> series)
    {
        if (series.Count != 1)
        {
            return null;
        }

        var value = series[0].Last;

        // NaN, negative values, and values at or above long.MaxValue, which the cast cannot hold,
        // give null. The cast drops any fraction.
        return double.IsNaN(value) || value < 0 || value >= long.MaxValue ? null : (long?)value;
    }
}
