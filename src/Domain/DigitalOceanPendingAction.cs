using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>
/// A cloud action that has not finished yet against a droplet, or the intent to start one,
/// as it is kept in a host setting. The droplet name is stored as a SHA-256 digest so a
/// many-byte name cannot push the stored value past a host's 255-character setting limit,
/// and so the stored value never holds the droplet's own name.
/// </summary>
/// <param name="ActionId">The cloud action not yet complete, or zero when none has been issued.</param>
/// <param name="SubjectDigest">The droplet the action belongs to, as a lowercase-hex SHA-256 digest of its name.</param>
/// <param name="Since">When a side effect was asked of the droplet, in whole seconds, or none.</param>
/// <param name="Unlisted">Whether the choice to make a server unlisted was in effect when this action ran.</param>
internal sealed record DigitalOceanPendingAction(
    long ActionId,
    string SubjectDigest,
    DateTimeOffset? Since = null,
    bool Unlisted = false)
{
    /// <summary>The symbol a stored value is assembled with - never in a digest.</summary>
    private const char Separator = ':';

    /// <summary>The third field written for an action issued while the choice to be unlisted was in effect.</summary>
    private const string UnlistedWord = "unlisted";

    /// <summary>Whether this record names a cloud action rather than only an intended one.</summary>
    ///
    /// <returns>True exactly when the action identifier is positive.</returns>
    public bool HasAction => ActionId > 0;

    /// <summary>A pending action naming the cloud's action against the droplet with the given name.</summary>
    ///
    /// <param name="actionId">The action identifier the cloud issued.</param>
    /// <param name="subject">The droplet the action belongs to, which it is compared against later.</param>
    /// <returns>The assembled pending action, not associated with any hosting service yet.</returns>
    internal static DigitalOceanPendingAction For(long actionId, string subject) =>
        new(actionId, Digest(subject));

    /// <summary>What is remembered while a side effect is asked of a droplet before the cloud has
    /// named an action for it: the droplet and when it was asked.</summary>
    /// <param name="subject">The droplet whose answer is being awaited.</param>
    /// <param name="since">When the side effect was asked; kept to whole seconds.</param>
    /// <returns>An action-less pending record stamped with <paramref name="since"/>.</returns>
    internal static DigitalOceanPendingAction Intent(string subject, DateTimeOffset since) =>
        new(0, Digest(subject), DateTimeOffset.FromUnixTimeSeconds(since.ToUnixTimeSeconds()));

    /// <summary>Parses a stored pending-action setting. Cloud identifiers and epoch seconds are
    /// exact non-negative integers only.</summary>
    ///
    /// <param name="text">The raw setting value, or none when absent.</param>
    /// <param name="action">The parsed action on success; unspecified otherwise.</param>
    /// <returns>True when the text is a well-formed pending-action value, false otherwise.</returns>
    internal static bool TryParse(string? text, out DigitalOceanPendingAction action)
    {
        // An out value must be set on every path. On false it stays this action-less placeholder
        // and should not be used.
        action = new DigitalOceanPendingAction(0, string.Empty);
        // Null text gives null parts and fails the length test. Splitting on the colon is sound
        // because a hex digest never holds one.
        var parts = text?.Split(Separator);
        // NumberStyles.None admits digits only, so an identifier such as "-3" or " 7" fails. An
        // empty digest fails too.
        if (parts is not { Length: 2 or 3 } || !long.TryParse(
                parts[0],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var actionId)
            || parts[1].Length == 0)
        {
            return false;
        }

        // A positive identifier is stored as "id:digest" or "id:digest:unlisted", never with a
        // time field.
        if (actionId > 0)
        {
            var listed = parts.Length == 2;
            // Listed is true when there is no third field. Any third field other than the
            // unlisted word is refused.
            if (!listed && parts[2] != UnlistedWord)
            {
                return false;
            }

            // The digest is kept as written. IsFor compares it ordinally with a lowercase digest,
            // so an uppercase stored digest never matches.
            action = new DigitalOceanPendingAction(actionId, parts[1], Unlisted: !listed);
            return true;
        }
        // An identifier of zero is an intent and needs epoch seconds as its third field. Values
        // above 253402300799, the last second DateTimeOffset holds, are refused so
        // FromUnixTimeSeconds cannot throw.
        if (parts.Length != 3 || !long.TryParse(
                parts[2],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var seconds)
            || seconds > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
        {
            return false;
        }

        // Intent truncates to whole seconds, so an intent written and read back keeps an equal
        // Since.
        action = new DigitalOceanPendingAction(0, parts[1], DateTimeOffset.FromUnixTimeSeconds(seconds));
        return true;
    }

    /// <summary>Whether this record belongs to the named droplet.</summary>
    ///
    /// <param name="subject">The droplet name a later moment refers to.</param>
    /// <returns>True exactly when the stored digest matches that name's digest.</returns>
    internal bool IsFor(string subject) =>
        string.Equals(SubjectDigest, Digest(subject), StringComparison.Ordinal);

    /// <summary>The same action, now carrying the fact that it was issued while the choice to be
    /// unlisted was in effect.</summary>
    ///
    /// <returns>An equal pending action with the unlisted fact set.</returns>
    internal DigitalOceanPendingAction AsUnlisted() =>
        this with { Unlisted = true };

    /// <summary>How this action is written into the host's key-value store: the action identifier
    /// and the digest, followed by the time in epoch seconds when one is recorded, or else by the
    /// unlisted word when the unlisted fact is set.</summary>
    ///
    /// <returns>The text the setting is stored as.</returns>
    internal string ToStoreValue()
    {
        // Invariant culture writes the identifier as plain digits, the only form TryParse reads
        // back.
        var value = $"{ActionId.ToString(CultureInfo.InvariantCulture)}{Separator}{SubjectDigest}";
        // The time is checked first, so a record with both a time and the unlisted fact is written
        // without the unlisted word. For example, For(42, name).AsUnlisted() is stored as "42:",
        // then 64 hex digits, then ":unlisted".
        return Since is { } since
            ? $"{value}{Separator}{since.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)}"
            : Unlisted
                ? $"{value}{Separator}{UnlistedWord}"
                : value;
    }

    /// <summary>A lowercase-hex SHA-256 digest of the droplet name, for comparison and storage and
    /// neither ever a droplet's own name.</summary>
    ///
    /// <param name="subject">The droplet name to digest.</param>
    /// <returns>The 64-character lowercase hex digest of its UTF-8 bytes.</returns>
    private static string Digest(string subject) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(subject))).ToLowerInvariant();
}
