// Stand-in for the DigitalOcean API: the small catalogue of sizes, regions and images it offers.
namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Stubs.Api;

/// <summary>A size: memory in megabytes, disk in gigabytes, monthly transfer in terabytes.</summary>
internal sealed record DigitalOceanCatalogueSize(
    string Slug, int Vcpus, int Memory, int Disk, double Transfer, decimal PriceMonthly, bool Available, string[] Regions);

internal sealed record DigitalOceanCatalogueRegion(string Slug, string Name, bool Available, string[] Sizes);

internal sealed record DigitalOceanCatalogueImage(
    long Id, string Slug, string Name, string Distribution, bool Public, string Status, string Type);

/// <summary>What the stand-in offers, the same for every account.</summary>
internal static class DigitalOceanCatalogue
{
    public static readonly DigitalOceanCatalogueSize[] Sizes =
    [
        new("s-1vcpu-1gb", 1, 1024, 25, 1.0, 6m, true, ["nyc3", "ams3", "sgp1"]),
        new("s-1vcpu-2gb", 1, 2048, 50, 2.0, 12m, true, ["nyc3", "ams3", "sgp1"]),
        new("s-2vcpu-4gb", 2, 4096, 80, 4.0, 24m, true, ["nyc3", "ams3", "sgp1"]),
        new("s-4vcpu-8gb", 4, 8192, 160, 5.0, 48m, true, ["nyc3", "ams3"]),
    ];

    public static readonly DigitalOceanCatalogueRegion[] Regions =
        new[] { ("nyc3", "New York 3"), ("ams3", "Amsterdam 3"), ("sgp1", "Singapore 1") }
            .Select(region => new DigitalOceanCatalogueRegion(region.Item1, region.Item2, true,
                Sizes.Where(size => size.Regions.Contains(region.Item1)).Select(size => size.Slug).ToArray()))
            .ToArray();

    public static readonly DigitalOceanCatalogueImage[] Images =
    [
        new(191457505, "ubuntu-24-04-x64", "24.04 (LTS) x64", "Ubuntu", true, "available", "base"),
        new(191457506, "debian-12-x64", "12 x64", "Debian", true, "available", "base"),
        new(191457507, "rockylinux-9-x64", "9 x64", "Rocky Linux", true, "available", "base"),
    ];
}
