using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>How the plugin reads identifiers the cloud gave it, back out of a stored reference.</summary>
internal static class DigitalOceanReferences
{
    /// <summary>Reads an identifier the plugin wrote as text, so a caller that has no other way of finding out is told honestly that it has none.</summary>
    ///
    /// <param name="reference">The identifier as it is stored - absent from a row the host does not have the droplet against yet.</param>
    /// <param name="id">The identifier, when one is present at all.</param>
    /// <returns>True when the reference names an identifier, false when there is none to ask with.</returns>
    internal static bool TryParse(string? reference, out long id) =>
        long.TryParse(reference, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;
}
