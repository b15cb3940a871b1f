namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>What a DigitalOcean hostname may hold once it reaches the API.</summary>
internal static class DigitalOceanNames
{
    /// <summary>The longest a hostname may be.</summary>
    public const int MaxLength = 253;

    /// <summary>The longest a single label of a hostname may be, between its dots.</summary>
    public const int MaxLabelLength = 63;

    private const char LabelSeparator = '.';
    private const char Hyphen = '-';

    /// <summary>Whether the name is accepted: dot-separated labels of lowercase letters, digits and hyphens, none starting or ending with a hyphen.</summary>
    public static bool IsValid(string name)
        => name is { Length: > 0 and <= MaxLength }
           && name.Split(LabelSeparator).All(IsValidLabel);

    /// <summary>
    /// An empty label is refused, so a leading or trailing dot, or two dots in a row, make the name
    /// invalid.
    /// </summary>
    private static bool IsValidLabel(string label)
        => label is { Length: > 0 and <= MaxLabelLength } && label[0] != Hyphen
           && label[^1] != Hyphen && label.All(IsLabelCharacter);

    /// <summary>
    /// Only ASCII lowercase letters, digits and hyphens are accepted; uppercase is refused, not
    /// folded.
    /// </summary>
    private static bool IsLabelCharacter(char character)
        => character is >= 'a' and <= 'z' || character is >= '0' and <= '9' or Hyphen;
}
