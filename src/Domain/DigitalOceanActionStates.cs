namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

/// <summary>
/// The lowercase action state values DigitalOcean reports, and their translation to
/// <see cref="DigitalOceanActionState"/>.
/// </summary>
internal static class DigitalOceanActionStates
{
    /// <summary>
    /// The wire value of an operation still running.
    /// </summary>
    public const string InProgress = "in-progress";

    /// <summary>
    /// The wire value of a successfully finished operation.
    /// </summary>
    public const string Completed = "completed";

    /// <summary>
    /// The wire value of an operation that failed.
    /// </summary>
    public const string Errored = "errored";

    /// <summary>
    /// Translates an action status string.
    /// </summary>
    /// <param name="status">The lowercase wire status.</param>
    /// <returns>The state; <see cref="DigitalOceanActionState.Unknown"/> for an unrecognised value.</returns>
    public static DigitalOceanActionState Parse(string status) => status switch
    {
        InProgress => DigitalOceanActionState.InProgress,
        Completed => DigitalOceanActionState.Completed,
        Errored => DigitalOceanActionState.Errored,
        _ => DigitalOceanActionState.Unknown,
    };
}
