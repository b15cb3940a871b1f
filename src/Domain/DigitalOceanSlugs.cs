namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>The shape of the identifiers DigitalOcean gives to sizes and regions, which are lower case and digits joined by hyphens.</summary>
internal static class DigitalOceanSlugs
{
    private const char Hyphen = '-';

    public const int MaxLength = 64;

    /// <summary>True when the text has the shape of one of those identifiers and can go in an address.</summary>
    public static bool IsValid(string slug)
    {
        // Only ASCII a to z, digits and hyphens pass. Upper case, spaces and non-ASCII letters
        // make it false, as does an empty text or one over 64 characters.
        return !string.IsNullOrEmpty(slug) && slug.Length <= MaxLength && slug.All(static character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == Hyphen);
    }
}
