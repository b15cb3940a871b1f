/*
 * Checks DigitalOceanSettings.Read and WithOptions. Read takes six raw strings (a region, three
 * droplet flags, a VPC id and the resize-disk flag), trims them and treats blanks as unset. It
 * returns null when any value cannot be read. WithOptions applies order options by key on top of
 * the product's settings under the same rules.
 */
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>The plug-in's settings and the order options that change them.</summary>
public sealed class SettingsTests
{
    [Fact]
    public void Empty_settings_keep_the_defaults()
    {
        // Blank and null values alike keep the defaults.
        var settings = DigitalOceanSettings.Read(" ", null, "", null, " ", null)!;

        Assert.Null(settings.Region);
        Assert.Equal(new DigitalOceanDropletOptions(true, true, false, null), settings.Droplet);
        Assert.True(settings.ResizeDisk);
    }

    [Fact]
    public void Given_settings_are_read_trimmed_and_in_one_form()
    {
        // Flags are read in any case and with surrounding spaces, and the VPC id is lowercased.
        var settings = DigitalOceanSettings.Read(" ams3 ", "FALSE", "false", " True ", "0F0E0D0C-0B0A-0908-0706-050403020100", "false")!;

        Assert.Equal("ams3", settings.Region);
        Assert.Equal(new DigitalOceanDropletOptions(false, false, true, "0f0e0d0c-0b0a-0908-0706-050403020100"), settings.Droplet);
        Assert.False(settings.ResizeDisk);
    }

    [Theory]
    [InlineData("yes", null)]
    [InlineData(null, "vpc-1")]
    public void An_unreadable_setting_makes_the_settings_unusable(string? ipv6, string? vpc)
    {
        // "yes" is not a flag and "vpc-1" is not a UUID, so both Read and WithOptions give null.
        Assert.Null(DigitalOceanSettings.Read("nyc3", ipv6, null, null, vpc, null));
        Assert.Null(DigitalOceanSettings.Read("nyc3", null, null, null, null, null)!
            .WithOptions(new Dictionary<string, string> { ["ipv6"] = ipv6 ?? "", ["vpcUuid"] = vpc ?? "" }));
    }

    [Fact]
    public void Order_options_change_only_what_they_name()
    {
        var product = DigitalOceanSettings.Read("nyc3", "false", null, "true", null, "false")!;

        // Only monitoring and resizeDisk are named here; the unknown key "other" is ignored.
        var ordered = product.WithOptions(new Dictionary<string, string> { ["monitoring"] = "false", ["resizeDisk"] = "true", ["other"] = "x" })!;

        Assert.Equal(new DigitalOceanDropletOptions(false, false, true, null), ordered.Droplet);
        Assert.True(ordered.ResizeDisk);
        // With no options, WithOptions gives back the same instance.
        Assert.Same(product, product.WithOptions(null));
    }
}
