namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

using System.Globalization;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using global::Hostpanel.Sdk.Plugins.Enums;

/// <summary>
/// A droplet as the plugin reads it. Only values the API reported are carried over.
/// </summary>
/// <param name="Id">The numeric droplet identifier.</param>
/// <param name="Name">The hostname.</param>
/// <param name="Status">The reported lifecycle status.</param>
/// <param name="SizeSlug">The slug of the size the droplet currently runs on.</param>
/// <param name="Tags">The tags attached to the droplet.</param>
/// <param name="Locked">Whether an action still holds the droplet busy.</param>
/// <param name="Ipv4Address">The public IPv4 address, or <see langword="null"/> when not reported.</param>
/// <param name="Ipv6Address">The public IPv6 address, or <see langword="null"/> when not reported.</param>
/// <param name="MemoryBytes">Memory in bytes, or <see langword="null"/> when not reported.</param>
/// <param name="DiskBytes">Disk space in bytes, or <see langword="null"/> when not reported.</param>
/// <param name="TransferBytes">Monthly transfer in bytes, or <see langword="null"/> when not reported.</param>
internal sealed record DigitalOceanDroplet(
    long Id,
    string Name,
    DigitalOceanDropletStatus Status,
    string SizeSlug,
    IReadOnlyList<string> Tags,
    bool Locked,
    string? Ipv4Address,
    string? Ipv6Address,
    long? MemoryBytes,
    long? DiskBytes,
    long? TransferBytes)
{
    /// <summary>
    /// Gets the DigitalOcean reference of the droplet, its numeric identifier.
    /// </summary>
    public string Reference => Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Gets the SDK power state the status corresponds to, or <see langword="null"/> when the
    /// status says nothing about power.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The status is not a defined member.</exception>
    public VirtualServerPowerState? PowerState => Status switch
    {
        DigitalOceanDropletStatus.Active => VirtualServerPowerState.Running,
        DigitalOceanDropletStatus.Off => VirtualServerPowerState.Shutdown,
        DigitalOceanDropletStatus.New => VirtualServerPowerState.Provisioning,
        DigitalOceanDropletStatus.Archive or DigitalOceanDropletStatus.Unknown => null,
        _ => throw new ArgumentOutOfRangeException(nameof(Status), Status, "The status is not defined."),
    };
}
