/*
 * Tests the pure checks the jobs run before any request: the cloud-config user data built from the
 * root password and an optional key, and the validators for passwords, keys, droplet names, slugs,
 * snapshot names, service tags and droplet references, including their length limits.
 */
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>The user data a droplet boots with, and the checks of names, slugs, passwords, keys and references.</summary>
public sealed class InputCheckTests
{
    [Fact]
    public void User_data_sets_the_root_password_and_allows_its_login_only_without_a_key()
    {
        string withoutKey = DigitalOceanUserData.Build("pa\"ss\\word", null);
        string withKey = DigitalOceanUserData.Build("secret", "ssh-ed25519 AAAA me");

        // Without a key, password login over SSH is on and no key list is written. With a key,
        // password login is off and the key is listed last.
        Assert.StartsWith("#cloud-config\nssh_pwauth: true\n", withoutKey);
        Assert.Contains("      password: \"pa\\u0022ss\\\\word\"\n", withoutKey);
        Assert.DoesNotContain("ssh_authorized_keys", withoutKey);
        Assert.StartsWith("#cloud-config\nssh_pwauth: false\n", withKey);
        Assert.EndsWith("ssh_authorized_keys:\n      - \"ssh-ed25519 AAAA me\"\n", withKey);
    }

    [Theory]
    [InlineData("Str0ng pass!", true)]
    [InlineData("", false)]
    [InlineData("line\nbreak", false)]
    [InlineData("smile\ud83d\ude00", false)]
    public void Passwords_are_one_line_of_plain_characters(string password, bool valid)
    {
        Assert.Equal(valid, DigitalOceanUserData.IsValidPassword(password));
    }

    [Theory]
    [InlineData("ssh-rsa AAAA", true)]
    [InlineData("rsa AAAA", false)]
    [InlineData("ssh-rsa AAAA\nruncmd: [reboot]", false)]
    [InlineData(" ", false)]
    public void Keys_are_one_line_of_a_known_type(string key, bool valid)
    {
        Assert.Equal(valid, DigitalOceanUserData.IsValidKey(key));
    }

    /// <summary>
    /// Lower case, digits, hyphens and dots pass, but an upper-case letter, a hyphen at either end
    /// of a label, an empty label or an empty name do not.
    /// </summary>
    [Theory]
    [InlineData("web-1", true)]
    [InlineData("web-1.example.com", true)]
    [InlineData("Web-1", false)]
    [InlineData("-web", false)]
    [InlineData("web-", false)]
    [InlineData("web..example", false)]
    [InlineData("", false)]
    public void Droplet_names_are_host_names(string name, bool valid)
    {
        Assert.Equal(valid, DigitalOceanNames.IsValid(name));
    }

    [Fact]
    public void Lengths_are_bounded()
    {
        // 128 characters is the longest password accepted. A key of 8,193 characters is refused,
        // and a label may have 63 characters but not 64.
        Assert.True(DigitalOceanUserData.IsValidPassword(new string('p', 128)));
        Assert.False(DigitalOceanUserData.IsValidPassword(new string('p', 129)));
        Assert.False(DigitalOceanUserData.IsValidKey("ssh-rsa " + new string('A', 8_185)));
        Assert.True(DigitalOceanNames.IsValid(new string('a', 63) + "." + new string('b', 63)));
        Assert.False(DigitalOceanNames.IsValid(new string('a', 64)));
        // Four 63-character labels plus ".ab" make 258 characters of valid labels, and the name is
        // still refused, so the length of the whole name is bounded too.
        Assert.False(DigitalOceanNames.IsValid(string.Join('.', Enumerable.Repeat(new string('a', 63), 4)) + ".ab"));
    }

    [Fact]
    public void Slugs_snapshot_names_tags_and_references_are_checked_exactly()
    {
        Assert.True(DigitalOceanSlugs.IsValid("s-1vcpu-1gb"));
        // A slug with a capital, an empty slug or one of 65 characters is refused. A snapshot name
        // may hold spaces, but not a tab, only blanks, a null or 256 characters.
        Assert.All(new[] { "S-1", "", new string('a', 65) }, slug => Assert.False(DigitalOceanSlugs.IsValid(slug)));
        Assert.True(DigitalOceanSnapshotNames.IsValid("before upgrade"));
        Assert.All(new[] { null, " ", "tab\tname", new string('a', 256) }, name => Assert.False(DigitalOceanSnapshotNames.IsValid(name)));
        // Ownership needs the exact tag "hostpanel-service-42", so neither the id 420 nor a
        // capitalized prefix counts.
        Assert.True(DigitalOceanTags.IsOwnedBy(["web", "hostpanel-service-42"], 42));
        Assert.False(DigitalOceanTags.IsOwnedBy(["hostpanel-service-420", "Hostpanel-service-42"], 42));
        // ServiceIdOf skips a signed number and an oversized one and finds 7. A list with no
        // service tag gives null.
        Assert.Equal(7, DigitalOceanTags.ServiceIdOf(["hostpanel-service-+1", "hostpanel-service-99999999999", "hostpanel-service-7"]));
        Assert.Null(DigitalOceanTags.ServiceIdOf(["web"]));
        Assert.True(DigitalOceanReferences.TryParse("123", out long id) && id == 123);
        // Only plain positive digits are a reference, so zero, a minus sign, a leading space and
        // trailing letters all fail.
        Assert.All(new[] { null, "0", "-5", " 5", "5x" }, reference => Assert.False(DigitalOceanReferences.TryParse(reference, out _)));
    }
}
