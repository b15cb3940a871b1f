namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

/// <summary>The kinds of action a service keeps a pending record of, one record per kind.</summary>
internal enum DigitalOceanPendingKind
{
    /// <summary>A snapshot being taken of the droplet.</summary>
    Snapshot,

    /// <summary>The droplet being rebuilt from one of its snapshots.</summary>
    Restore,
}
