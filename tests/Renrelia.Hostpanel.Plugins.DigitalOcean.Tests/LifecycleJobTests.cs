/*
 * Exercises the provider's create, terminate, change-of-plan, usage and unsupported calls against
 * the panel returned by SharedAsync. Each test makes its own service with CreateAsync or
 * NewService so that no two tests touch the same droplet. It then calls the provider and reads the
 * droplet back through DropletAsync or SendAsync to check what the platform now holds. Most tests
 * repeat a call: the first answer must be Done and the second AlreadyDone, which shows a job can
 * be retried after its answer was lost without doing the work twice.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>Create, terminate, change of plan, usage and the requests the platform does not support.</summary>
public sealed class LifecycleJobTests
{
    [Fact]
    public async Task Create_makes_a_tagged_droplet_and_a_retry_finds_it()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = DigitalOceanPanel.NewService();
        // The context carries the plan slug, image, credentials, region and order options; the
        // ipv6 option set to false is why Ipv6Address must come back null below.
        var context = new VirtualServerCreateContext(panel.Server, service, "shop", new("s-1vcpu-2gb", null, null, null),
            "debian-12-x64", "Str0ng-Passw0rd!", "ssh-ed25519 AAAAC3Nza test", "ams3",
            new Dictionary<string, string> { ["ipv6"] = "false" });

        var created = await panel.Provider.CreateServerAsync(context, default);
        // The same context is sent a second time; the second create has to find the droplet the
        // first one made rather than make another, so it answers AlreadyDone with an equal value.
        var retried = await panel.Provider.CreateServerAsync(context, default);

        Assert.Equal(PanelOutcome.Done, created.Outcome);
        Assert.Equal(PanelOutcome.AlreadyDone, retried.Outcome);
        Assert.Equal(created.Value, retried.Value);
        Assert.StartsWith("203.0.113.", created.Value!.Ipv4Address);
        Assert.Null(created.Value.Ipv6Address);
        // The with expression points the service at the reference the create returned, so that
        // DropletAsync reads that droplet.
        var droplet = await panel.DropletAsync(service with { ProvisioningRef = created.Value.Reference });
        Assert.Equal(("active", "ams3", "s-1vcpu-2gb"), (droplet["status"]!.GetValue<string>(),
            droplet["region"]!["slug"]!.GetValue<string>(), droplet["size_slug"]!.GetValue<string>()));
        // The tag carries the service id, the same key the terminate test relies on when the
        // service has no reference.
        Assert.Equal($"hostpanel-service-{service.ServiceId}", droplet["tags"]![0]!.GetValue<string>());
    }

    [Fact]
    public async Task Terminate_deletes_the_droplet_and_its_firewall()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();
        // A firewall rule is set first so that terminate has a firewall to remove along with the
        // droplet.
        await panel.Provider.SetFirewallRulesAsync(new(panel.Server, service,
            [new(VirtualServerFirewallDirection.Inbound, VirtualServerFirewallAction.Accept, VirtualServerFirewallProtocol.Tcp, 22, null, null, null)]), default);

        var terminated = await panel.Provider.TerminateServerAsync(new(panel.Server, service), default);
        var again = await panel.Provider.TerminateServerAsync(new(panel.Server, service), default);
        // With ProvisioningRef cleared, the provider has only the service id to go on; the droplet
        // is already gone, so this must answer AlreadyDone rather than fail.
        var byTag = await panel.Provider.TerminateServerAsync(new(panel.Server, service with { ProvisioningRef = null }), default);

        Assert.Equal((PanelOutcome.Done, PanelOutcome.AlreadyDone, PanelOutcome.AlreadyDone), (terminated.Outcome, again.Outcome, byTag.Outcome));
        // A get for a deleted droplet answers with an id of not_found instead of a droplet.
        Assert.Equal("not_found", (await panel.SendAsync(HttpMethod.Get, "droplets/" + service.ProvisioningRef))["id"]!.GetValue<string>());
        var firewalls = await panel.SendAsync(HttpMethod.Get, "firewalls?per_page=200");
        // The firewall is named hostpanel- plus the service id; per_page=200 asks for up to 200 in
        // one page so that one request sees them all.
        Assert.DoesNotContain(firewalls["firewalls"]!.AsArray(), f => f!["name"]!.GetValue<string>() == $"hostpanel-{service.ServiceId}");
    }

    [Fact]
    public async Task Change_of_plan_resizes_and_powers_back_on_only_a_running_droplet()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();
        // A second droplet, powered off before the resize, checks that the provider does not start
        // a droplet that was not running.
        var stopped = await panel.CreateAsync();
        await panel.Provider.StopServerAsync(panel.Account(stopped), default);

        var moved = await panel.Provider.ChangePlanAsync(new(panel.Server, service, new("s-2vcpu-4gb", null, null, null), null), default);
        // Asking again for the plan the droplet already has answers AlreadyDone.
        var again = await panel.Provider.ChangePlanAsync(new(panel.Server, service, new("s-2vcpu-4gb", null, null, null), null), default);
        var movedOff = await panel.Provider.ChangePlanAsync(new(panel.Server, stopped, new("s-2vcpu-4gb", null, null, null), null), default);

        Assert.Equal([PanelOutcome.Done, PanelOutcome.AlreadyDone, PanelOutcome.Done], new[] { moved.Outcome, again.Outcome, movedOff.Outcome });
        var droplet = await panel.DropletAsync(service);
        // A disk of 80 after the move to s-2vcpu-4gb shows the disk grew with the plan, and status
        // active shows the running droplet was powered back on.
        Assert.Equal(("s-2vcpu-4gb", 80, "active"), (droplet["size_slug"]!.GetValue<string>(),
            droplet["disk"]!.GetValue<int>(), droplet["status"]!.GetValue<string>()));
        Assert.Equal("off", (await panel.DropletAsync(stopped))["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task Change_of_plan_refuses_a_smaller_disk_an_unknown_plan_and_a_suspended_service()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        // The droplet starts on s-1vcpu-2gb so that s-1vcpu-1gb is a step down.
        var service = await panel.CreateAsync("s-1vcpu-2gb");

        var smaller = await panel.Provider.ChangePlanAsync(new(panel.Server, service, new("s-1vcpu-1gb", null, null, null), null), default);
        var unknown = await panel.Provider.ChangePlanAsync(new(panel.Server, service, new("s-9vcpu-99gb", null, null, null), null), default);
        await panel.Provider.SuspendServerAsync(new(panel.Server, service), default);
        // Suspend comes after the first two calls so that they are refused for their own reasons
        // and not because of the suspension.
        var suspended = await panel.Provider.ChangePlanAsync(new(panel.Server, service, new("s-2vcpu-4gb", null, null, null), null), default);

        Assert.Equal(PanelRefusalReason.RefusedByPanel, smaller.Reason);
        Assert.Equal(PanelRefusalReason.PackageNotFound, unknown.Reason);
        Assert.Equal(PanelRefusalReason.ServiceSuspended, suspended.Reason);
        // None of the three refused calls changed the plan.
        Assert.Equal("s-1vcpu-2gb", (await panel.DropletAsync(service))["size_slug"]!.GetValue<string>());
    }

    [Fact]
    public async Task Usage_reads_the_droplet_and_its_metrics()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();

        var usage = (await panel.Provider.GetServerUsageAsync(panel.Account(service), default)).Value!;

        // The stand-in's guest keeps a tenth of the processor busy and of the memory in use.
        Assert.Equal(VirtualServerPowerState.Running, usage.PowerState);
        // How CpuPercent follows from the share of time not idle is worked through in
        // ReadingTests.
        Assert.Equal(10, usage.CpuPercent);
        Assert.Equal(1L << 30, usage.MemoryTotalBytes);
        // Used memory is the total minus the available memory, where available is 0.9 of a
        // gibibyte floored to whole bytes: 1073741824 − 966367641 = 107374183.
        Assert.Equal((1L << 30) - (long)Math.Floor((1L << 30) * 0.9), usage.MemoryUsedBytes);
        // 25 GiB of disk and 1 TiB of transfer, both written as shifts of whole bytes.
        Assert.Equal((25L << 30, 1L << 40), (usage.DiskTotalBytes, usage.TransferTotalBytes));
    }

    [Fact]
    public async Task Rebuild_root_password_and_console_are_not_supported()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();

        var rebuild = await panel.Provider.RebuildServerAsync(new(panel.Server, service), default);
        var password = await panel.Provider.ResetRootPasswordAsync(new(panel.Server, service), default);
        var console = await panel.Provider.CreateConsoleSessionAsync(panel.Account(service), default);
        // A fresh service with no droplet answers NotFound rather than NotSupported, so the
        // droplet lookup comes before the check for support.
        var missing = await panel.Provider.RebuildServerAsync(new(panel.Server, DigitalOceanPanel.NewService()), default);

        Assert.Equal([PanelOutcome.NotSupported, PanelOutcome.NotSupported, PanelOutcome.NotSupported],
            new[] { rebuild.Outcome, password.Outcome, console.Outcome });
        Assert.Equal(PanelOutcome.NotFound, missing.Outcome);
    }
}
