namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;

using System.Globalization;

/// <summary>
/// URI segments of the v2 DigitalOcean API.
/// </summary>
internal static class DigitalOceanPaths
{
    /// <summary>
    /// The API root.
    /// </summary>
    public const string Version = "v2";

    /// <summary>
    /// The droplet collection.
    /// </summary>
    public const string Droplets = "droplets";

    /// <summary>
    /// The size catalogue.
    /// </summary>
    public const string Sizes = "sizes";

    /// <summary>
    /// The region catalogue.
    /// </summary>
    public const string Regions = "regions";

    /// <summary>
    /// The image catalogue.
    /// </summary>
    public const string Images = "images";

    /// <summary>
    /// The snapshot collection.
    /// </summary>
    public const string Snapshots = "snapshots";

    /// <summary>
    /// The firewall collection.
    /// </summary>
    public const string Firewalls = "firewalls";

    /// <summary>
    /// The CPU utilisation metric collection.
    /// </summary>
    public const string CpuMetrics = "monitoring/metrics/droplet/cpu";

    /// <summary>
    /// The total memory metric collection.
    /// </summary>
    public const string MemoryTotalMetrics = "monitoring/metrics/droplet/memory_total";

    /// <summary>
    /// The available memory metric collection.
    /// </summary>
    public const string MemoryAvailableMetrics = "monitoring/metrics/droplet/memory_available";

    /// <summary>
    /// This segment is private and reachable only through DropletActions and Action, which build
    /// two shapes. DropletActions(42) gives "droplets/42/actions" and Action(7) gives "actions/7".
    /// Every builder here returns a path with no leading slash, because Resolve puts "/v2/" in
    /// front of it. Numeric ids are formatted with the invariant culture, so 1234 stays "1234" with
    /// no group separators or locale digits. Image and Firewall append their string argument
    /// unchanged, so it must already be a single valid path segment.
    /// </summary>
    private const string Actions = "actions";

    /// <summary>
    /// Builds the path of a single droplet.
    /// </summary>
    /// <param name="id">The droplet identifier.</param>
    /// <returns>The path.</returns>
    public static string Droplet(long id) => Droplets + "/" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the action sub-collection path of a droplet.
    /// </summary>
    /// <param name="id">The droplet identifier.</param>
    /// <returns>The path.</returns>
    public static string DropletActions(long id) => Droplet(id) + "/" + Actions;

    /// <summary>
    /// Builds the path of a single action.
    /// </summary>
    /// <param name="id">The action identifier.</param>
    /// <returns>The path.</returns>
    public static string Action(long id) => Actions + "/" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the path of a single image.
    /// </summary>
    /// <param name="slug">The image slug or identifier.</param>
    /// <returns>The path.</returns>
    public static string Image(string slug) => Images + "/" + slug;

    /// <summary>
    /// Builds the snapshot sub-collection path of a droplet.
    /// </summary>
    /// <param name="id">The droplet identifier.</param>
    /// <returns>The path.</returns>
    public static string DropletSnapshots(long id) => Droplet(id) + "/" + Snapshots;

    /// <summary>
    /// Builds the path of a single snapshot.
    /// </summary>
    /// <param name="id">The snapshot identifier.</param>
    /// <returns>The path.</returns>
    public static string Snapshot(long id) => Snapshots + "/" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the path of a single firewall.
    /// </summary>
    /// <param name="id">The firewall identifier.</param>
    /// <returns>The path.</returns>
    public static string Firewall(string id) => Firewalls + "/" + id;
}
