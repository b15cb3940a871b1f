namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;

/// <summary>
/// Limits applied to a single request to the DigitalOcean API.
/// </summary>
/// <param name="MaxResponseBytes">The hard cap for a full response body.</param>
/// <param name="Timeout">The time allowed for a single request.</param>
internal sealed record DigitalOceanRequestLimits(int MaxResponseBytes, TimeSpan Timeout)
{
    /// <summary>
    /// The default upper limit of a full response body, in bytes. The value is 8 MiB.
    /// </summary>
    public const int DefaultMaxResponseBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Gets the default limits the integration uses.
    /// </summary>
    public static DigitalOceanRequestLimits Default { get; } =
        new(DefaultMaxResponseBytes, TimeSpan.FromSeconds(DefaultTimeoutSeconds));

    /// <summary>
    /// The default request timeout in seconds.
    /// </summary>
    public const int DefaultTimeoutSeconds = 30;
}
