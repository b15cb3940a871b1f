// Stand-in for the DigitalOcean API: the small catalogue of sizes, regions and images it offers.
namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Stubs.Api;

/// <summary>A size: memory in megabytes, disk in gigabytes, monthly transfer in terabytes.</summary>
internal sealed record DigitalOceanCatalogueSize(
    string Slug, int Vcpus, int Memory, int Disk, double Transfer, bool Available, string[] Regions);

internal sealed record DigitalOceanCatalogueRegion(string Slug, string Name, bool Available);

internal sealed record DigitalOceanCatalogueImage(string Slug, string Name, string Distribution, bool Public, string Status);

/// <summary>What the stand-in offers, the same for every account.</summary>
internal static class DigitalOceanCatalogue
{
    public static readonly DigitalOceanCatalogueSize[] Sizes =
    [
        new("s-1vcpu-1gb", 1, 1024, 25, 1.0, true, ["nyc3", "ams3", "sgp1"]),
        new("s-1vcpu-2gb", 1, 2048, 50, 2.0, true, ["nyc3", "ams3", "sgp1"]),
        new("s-2vcpu-4gb", 2, 4096, 80, 4.0, true, ["nyc3", "ams3", "sgp1"]),
        new("s-4vcpu-8gb", 4, 8192, 160, 5.0, true, ["nyc3", "ams3"]),
    ];

    public static readonly DigitalOceanCatalogueRegion[] Regions =
        [new("nyc3", "New York 3", true), new("ams3", "Amsterdam 3", true), new("sgp1", "Singapore 1", true)];

    public static readonly DigitalOceanCatalogueImage[] Images =
    [
        new("ubuntu-24-04-x64", "24.04 (LTS) x64", "Ubuntu", true, "available"),
        new("debian-12-x64", "12 x64", "Debian", true, "available"),
        new("rockylinux-9-x64", "9 x64", "Rocky Linux", true, "available"),
    ];
}
