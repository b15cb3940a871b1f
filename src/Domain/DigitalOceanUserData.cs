using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>The cloud-config text that goes in the user data of a droplet, which is how the droplet is given the root password and key of the service and whether ssh accepts the password.</summary>
internal static class DigitalOceanUserData
{
    public const int MaxKeyLength = 8_192;

    public const int MaxPasswordLength = 128;

    /// <summary>Key type prefixes accepted for a key handed to cloud-init.</summary>
    private static readonly string[] KeyTypePrefixes = ["ssh-", "ecdsa-", "sk-"];

    /// <summary>
    /// cloud-init reads the user data as cloud-config only when this is its first line.
    /// </summary>
    private const string Header = "#cloud-config\n";

    private const string PasswordLoginPrefix = "ssh_pwauth: ";

    private const string PasswordPrefix = "chpasswd:\n  expire: false\n  users:\n    - name: root\n      type: text\n      password: ";

    private const string KeyPrefix = "users:\n  - name: root\n    ssh_authorized_keys:\n      - ";

    private const string LineEnd = "\n";

    private const string On = "true";

    private const string Off = "false";

    /// <summary>True when the text can be handed to cloud-init as a key, one line that starts with what cloud-init installs and carries nothing that changes the lines around it.</summary>
    public static bool IsValidKey(string? key)
    {
        // With control characters refused, no line break can end the key's line and start new
        // cloud-config keys.
        return !string.IsNullOrWhiteSpace(key)
            && key.Length <= MaxKeyLength
            && !key.Any(char.IsControl)
            && KeyTypePrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>True when the text can be handed to cloud-init as a password, printable with nothing that changes the lines around it or the quoting.</summary>
    public static bool IsValidPassword(string? password)
    {
        // Surrogates are refused, so characters outside the basic plane, such as emoji, make the
        // password invalid. Control characters are refused like in keys.
        return !string.IsNullOrWhiteSpace(password)
            && password.Length <= MaxPasswordLength
            && password.All(static character => !char.IsControl(character) && !char.IsSurrogate(character));
    }

    /// <summary>Sets the root password, and the key when one is granted, and lets the password ssh if no key is.</summary>
    public static string Build(string password, string? sshPublicKey)
    {
        // ssh_pwauth is true only when no key is given, so a service with a key cannot log in over
        // ssh with the password.
        var login = (sshPublicKey is null ? On : Off);
        // The JSON serializer gives a double-quoted, escaped string, which YAML reads as a
        // double-quoted scalar with the same text.
        var text = Header + PasswordLoginPrefix + login + LineEnd + PasswordPrefix + JsonSerializer.Serialize(password) + LineEnd;

        // The key block comes after chpasswd, as its own top-level users entry for root.
        return sshPublicKey is null ? text : text + KeyPrefix + JsonSerializer.Serialize(sshPublicKey) + LineEnd;
    }
}
