/*
 * Runs the provider's account-wide jobs (connection test, plans, locations, images and the paged
 * server list) against an API reached on a local port. Most tests share one panel on the class
 * fixture's port, and xUnit gives every test in the class the same fixture instance, so droplets
 * that one test creates are seen by the others. For that reason the connection test starts its own
 * API, and the paging test reads the droplet total from the API instead of assuming its own count.
 */
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>The account-wide jobs: the connection test, the catalogue and the server list.</summary>
public sealed class CatalogueJobTests(OwnDigitalOceanApi stand) : IClassFixture<OwnDigitalOceanApi>
{
    /// <summary>
    /// Each test gets a new panel, but every panel here points at the same fixture API and so sees
    /// the same droplets.
    /// </summary>
    private readonly DigitalOceanPanel _panel = new(stand.Api.Port);

    [Fact]
    public async Task Connection_test_counts_the_account_droplets()
    {
        // A separate API keeps droplets from other tests out of the count, and await using
        // disposes it when the test ends.
        await using var api = await DigitalOceanPanel.StartAsync();
        var panel = new DigitalOceanPanel(api.Port);
        for (int i = 0; i < 3; i++)
        {
            // The droplets are made with raw API requests, not through the provider, so only the
            // counting job is under test: three posts give an AccountCount of 3.
            await panel.SendAsync(HttpMethod.Post, "droplets", """{"name":"counted","region":"nyc3","size":"s-1vcpu-1gb","image":"debian-12-x64"}""");
        }

        var result = await panel.Provider.TestServerConnectionAsync(new(panel.Server), default);

        Assert.True(result.IsConnected);
        Assert.Equal(3, result.AccountCount);
    }

    [Fact]
    public async Task Plans_are_those_offered_in_the_product_region()
    {
        // The default panel gets all four plans, while the sgp1 panel gets only those its location
        // lists, which leaves out s-4vcpu-8gb.
        var everywhere = await _panel.Provider.ListPlansAsync(new(_panel.Server), default);
        var singapore = new DigitalOceanPanel(stand.Api.Port, region: "sgp1");
        var inSingapore = await singapore.Provider.ListPlansAsync(new(singapore.Server), default);

        Assert.Equal(["s-1vcpu-1gb", "s-1vcpu-2gb", "s-2vcpu-4gb", "s-4vcpu-8gb"], everywhere.Value!.Select(plan => plan.Name));
        // Sizes come back in bytes: index 2 is s-2vcpu-4gb, so 4L << 30 is 4,294,967,296 bytes of
        // memory and 80L << 30 is 85,899,345,920 bytes of disk.
        Assert.Equal(4L << 30, everywhere.Value![2].MemoryBytes);
        Assert.Equal(80L << 30, everywhere.Value[2].DiskBytes);
        Assert.DoesNotContain(inSingapore.Value!, plan => plan.Name == "s-4vcpu-8gb");
    }

    [Fact]
    public async Task Locations_carry_the_plans_offered_there()
    {
        var result = await _panel.Provider.ListLocationsAsync(new(_panel.Server), default);

        Assert.Equal(["nyc3", "ams3", "sgp1"], result.Value!.Select(location => location.Id));
        // These are the three plans that remain for the sgp1 panel in the plans test above.
        Assert.Equal(["s-1vcpu-1gb", "s-1vcpu-2gb", "s-2vcpu-4gb"], result.Value!.Single(l => l.Id == "sgp1").AvailablePlans);
    }

    [Fact]
    public async Task Images_are_the_distribution_images_by_slug()
    {
        var result = await _panel.Provider.ListImagesAsync(new(_panel.Server), default);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // An image's Id is its slug and its Name is the distribution name, and exactly three
        // images are listed.
        Assert.Contains(result.Value!, image => image is { Id: "ubuntu-24-04-x64", Name: "Ubuntu 24.04 (LTS) x64" });
        Assert.Equal(3, result.Value!.Count);
    }

    [Fact]
    public async Task Server_list_pages_through_its_cursor()
    {
        // 201 droplets make sure that more than one page of 200 exists.
        for (int i = 0; i < 201; i++)
        {
            await _panel.SendAsync(HttpMethod.Post, "droplets",
                $$"""{"name":"bulk-{{i}}","region":"ams3","size":"s-1vcpu-1gb","image":"debian-12-x64"}""");
        }

        // per_page=1 reads only meta.total, which also counts droplets from other tests on the
        // shared fixture; the second page is checked against this total minus 200.
        int total = (await _panel.SendAsync(HttpMethod.Get, "droplets?per_page=1"))["meta"]!["total"]!.GetValue<int>();
        // A null cursor asks for the first page.
        var first = await _panel.Provider.ListServersAsync(new(_panel.Server, null), default);
        var second = await _panel.Provider.ListServersAsync(new(_panel.Server, first.NextCursor), default);

        Assert.Equal((200, "2"), (first.Accounts!.Count, first.NextCursor));
        Assert.Equal(total - 200, second.Accounts!.Count);
        Assert.Null(second.NextCursor);
        Assert.Empty(first.Accounts.Select(a => a.Reference).Intersect(second.Accounts.Select(a => a.Reference)));
    }
}
