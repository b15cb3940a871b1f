using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Application;

/// <summary>
/// The captured state of an in-flight DigitalOcean plan move.
/// </summary>
/// <param name="Droplet">The droplet being moved.</param>
/// <param name="ServiceId">The service the droplet belongs to.</param>
/// <param name="Plan">The size slug the operator asked for.</param>
/// <param name="GrowDisk">Whether the operator asked for the move to grow the disk.</param>
/// <param name="WasRunning">Whether the droplet was powered on when the move was applied.</param>
/// <param name="Marked">Whether the service was already marked as awaiting a power-on when the move was applied.</param>
internal sealed record DigitalOceanPlanMove(
    DigitalOceanDroplet Droplet,
    int                 ServiceId,
    string              Plan,
    bool                GrowDisk,
    bool                WasRunning,
    bool                Marked);
