using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>
/// Translates DigitalOcean's Droplet status vocabulary into <see cref="DigitalOceanDropletStatus"/>.
/// </summary>
/// <remarks>
/// Any string not listed here maps to <see cref="DigitalOceanDropletStatus.Unknown"/> rather than failing.
/// </remarks>
internal static class DigitalOceanDropletStatuses
{
    /// <summary>
    /// The raw status the platform uses for a Droplet still being created.
    /// </summary>
    public const string New = "new";

    /// <summary>
    /// The raw status the platform uses for a running Droplet.
    /// </summary>
    public const string Active = "active";

    /// <summary>
    /// The raw status the platform uses for a powered-off Droplet.
    /// </summary>
    public const string Off = "off";

    /// <summary>
    /// The raw status the platform uses for a Droplet held as an archived snapshot.
    /// </summary>
    public const string Archive = "archive";

    /// <summary>
    /// Maps the platform's raw status string onto <see cref="DigitalOceanDropletStatus"/>.
    /// </summary>
    /// <param name="status">The raw status string; comparison is exact and case-sensitive.</param>
    /// <returns>The matching status, or <see cref="DigitalOceanDropletStatus.Unknown"/> when unrecognised.</returns>
    public static DigitalOceanDropletStatus Parse(string status) => status switch
    {
        New => DigitalOceanDropletStatus.New,
        Active => DigitalOceanDropletStatus.Active,
        Off => DigitalOceanDropletStatus.Off,
        Archive => DigitalOceanDropletStatus.Archive,
        _ => DigitalOceanDropletStatus.Unknown
    };
}
