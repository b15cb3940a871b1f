namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;

using System.Globalization;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

/// <summary>
/// Key construction for the plugin scoped key-value store.
/// </summary>
internal static class DigitalOceanStoreKeys
{
    /// <summary>
    /// The value stored when the plugin set a flag.
    /// </summary>
    public const string Marked = "1";

    /// <summary>
    /// Each prefix ends in the separator and differs from the others, so the keys of one service
    /// never collide. For service 42 they are "suspended:42", "was-running:42" and "firewall:42".
    /// Renaming a prefix leaves values stored under the old key unread.
    /// </summary>
    private const string SuspendedPrefix = "suspended:";
    private const string WasRunningPrefix = "was-running:";
    private const string PendingPrefix = "pending:";
    private const string FirewallPrefix = "firewall:";
    private const string SnapshotWord = "snapshot";
    private const string RestoreWord = "restore";
    private const char Separator = ':';

    /// <summary>
    /// Builds the key holding the suspension flag of a service.
    /// </summary>
    /// <param name="serviceId">The identifier of the service.</param>
    /// <returns>The key.</returns>
    public static string Suspended(int serviceId) =>
        SuspendedPrefix + serviceId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the key remembering whether the droplet ran before suspension.
    /// </summary>
    /// <param name="serviceId">The identifier of the service.</param>
    /// <returns>The key.</returns>
    public static string WasRunning(int serviceId) =>
        WasRunningPrefix + serviceId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the key holding the pending operation marker of a service.
    /// </summary>
    /// <param name="serviceId">The identifier of the service.</param>
    /// <param name="kind">The pending operation kind.</param>
    /// <returns>The key.</returns>
    public static string Pending(int serviceId, DigitalOceanPendingKind kind)
    {
        // An undefined kind throws instead of falling back, so it never shares a key with a
        // defined kind.
        var word = kind switch
        {
            DigitalOceanPendingKind.Snapshot => SnapshotWord,
            DigitalOceanPendingKind.Restore => RestoreWord,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The kind is not defined."),
        };
        // Pending(42, Snapshot) gives "pending:snapshot:42" and Restore gives
        // "pending:restore:42", so both markers of one service can exist at once.
        return PendingPrefix + word + Separator + serviceId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the key remembering the hosting firewall created for a service.
    /// </summary>
    /// <param name="serviceId">The identifier of the service.</param>
    /// <returns>The key.</returns>
    public static string Firewall(int serviceId) =>
        FirewallPrefix + serviceId.ToString(CultureInfo.InvariantCulture);
}
