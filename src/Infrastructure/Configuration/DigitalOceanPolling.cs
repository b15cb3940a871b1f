namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;

/// <summary>
/// Timing constants used when polling droplets.
/// </summary>
internal static class DigitalOceanPolling
{
    /// <summary>
    /// Interval between two observations, in seconds. The value is 2.
    /// </summary>
    public const int IntervalSeconds = 2;

    /// <summary>
    /// Deadline of a single wait, in seconds. The value is 180.
    /// </summary>
    public const int DeadlineSeconds = 180;

    /// <summary>
    /// Shutdown grace period, in seconds. The value is 60.
    /// </summary>
    public const int ShutdownSeconds = 60;

    /// <summary>
    /// Length of the metrics window, in minutes. The value is 5.
    /// </summary>
    public const int MetricsWindowMinutes = 5;

    /// <summary>
    /// The interval between two observations. The value is 2 seconds.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(IntervalSeconds);

    /// <summary>
    /// The deadline of a single wait. The value is 180 seconds.
    /// </summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(DeadlineSeconds);

    /// <summary>
    /// The shutdown grace period. The value is 60 seconds.
    /// </summary>
    public static readonly TimeSpan Shutdown = TimeSpan.FromSeconds(ShutdownSeconds);

    /// <summary>
    /// The metric window. The value is 5 minutes.
    /// </summary>
    public static readonly TimeSpan MetricsWindow = TimeSpan.FromMinutes(MetricsWindowMinutes);
}
