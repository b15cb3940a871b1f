namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>The shape of the name that gives a backup back to the service it was taken from.</summary>
internal static class DigitalOceanSnapshotNames
{
    public const int MaxLength = 255;

    /// <summary>
    /// True when the text can name a backup: not blank, within the length limit and free of control characters.
    /// </summary>
    public static bool IsValid(string? name)
    {
        // Null is checked first so the later calls never see it. Control characters, including
        // line breaks and tabs, make it false.
        return name is not null && name.Length <= MaxLength && !string.IsNullOrWhiteSpace(name) && !name.Any(char.IsControl);
    }
}
