/*
 * Drives the provider's power jobs on droplets made for each test and checks both the outcome and
 * the droplet status the platform reports afterwards. Each job is called twice to show that the
 * second call answers AlreadyDone. Suspend is tested against the calls it must block: start and
 * reboot are refused with ServiceSuspended, usage reports Suspended and listing marks the account
 * suspended. Unsuspend only lifts that hold, and the droplet stays off until a separate start.
 */
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>Start, stop, reboot, suspend and unsuspend, each on a droplet of its own.</summary>
public sealed class PowerJobTests
{
    [Fact]
    public async Task Stop_powers_the_droplet_off_once()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();

        var stopped = await panel.Provider.StopServerAsync(panel.Account(service), default);
        var again = await panel.Provider.StopServerAsync(panel.Account(service), default);
        // Usage read after the stop must report Shutdown.
        var usage = await panel.Provider.GetServerUsageAsync(panel.Account(service), default);

        Assert.Equal((PanelOutcome.Done, PanelOutcome.AlreadyDone), (stopped.Outcome, again.Outcome));
        Assert.Equal("off", (await panel.DropletAsync(service))["status"]!.GetValue<string>());
        Assert.Equal(VirtualServerPowerState.Shutdown, usage.Value!.PowerState);
        // A stopped droplet has no processor reading, yet the memory total is still known.
        Assert.Null(usage.Value.CpuPercent);
        Assert.Equal(1L << 30, usage.Value.MemoryTotalBytes);
    }

    [Fact]
    public async Task Start_powers_a_stopped_droplet_on_once()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();
        // Stopping first gives start something to do.
        await panel.Provider.StopServerAsync(panel.Account(service), default);

        var started = await panel.Provider.StartServerAsync(panel.Account(service), default);
        var again = await panel.Provider.StartServerAsync(panel.Account(service), default);

        Assert.Equal((PanelOutcome.Done, PanelOutcome.AlreadyDone), (started.Outcome, again.Outcome));
        Assert.Equal("active", (await panel.DropletAsync(service))["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task Reboot_runs_on_a_running_droplet_and_refuses_a_stopped_one()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();

        var rebooted = await panel.Provider.RebootServerAsync(panel.Account(service), default);
        await panel.Provider.StopServerAsync(panel.Account(service), default);
        // A reboot of a powered-off droplet is refused with GuestNotRunning rather than carried
        // out.
        var whileOff = await panel.Provider.RebootServerAsync(panel.Account(service), default);

        Assert.Equal(PanelOutcome.Done, rebooted.Outcome);
        Assert.Equal((PanelOutcome.Refused, PanelRefusalReason.GuestNotRunning), (whileOff.Outcome, whileOff.Reason));
        var actions = await panel.SendAsync(HttpMethod.Get, $"droplets/{service.ProvisioningRef}/actions");
        // Exactly one reboot action on the droplet shows that the refused reboot sent nothing to
        // the platform.
        Assert.Single(actions["actions"]!.AsArray(), action => action!["type"]!.GetValue<string>() == "reboot");
    }

    [Fact]
    public async Task Suspend_stops_the_droplet_and_holds_it_off()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();

        var suspended = await panel.Provider.SuspendServerAsync(new(panel.Server, service), default);
        // A second suspend of a droplet already held answers AlreadyDone.
        var again = await panel.Provider.SuspendServerAsync(new(panel.Server, service), default);
        var start = await panel.Provider.StartServerAsync(panel.Account(service), default);
        var reboot = await panel.Provider.RebootServerAsync(panel.Account(service), default);
        var usage = await panel.Provider.GetServerUsageAsync(panel.Account(service), default);
        // The listing is searched for this service's reference among all the accounts it returns.
        var listed = await panel.Provider.ListServersAsync(new(panel.Server, null), default);

        Assert.Equal((PanelOutcome.Done, PanelOutcome.AlreadyDone), (suspended.Outcome, again.Outcome));
        Assert.Equal("off", (await panel.DropletAsync(service))["status"]!.GetValue<string>());
        Assert.All(new[] { start, reboot }, refused => Assert.Equal(PanelRefusalReason.ServiceSuspended, refused.Reason));
        Assert.Equal(VirtualServerPowerState.Suspended, usage.Value!.PowerState);
        Assert.Equal(PanelAccountStatus.Suspended, listed.Accounts!.Single(a => a.Reference == service.ProvisioningRef).Status);
    }

    [Fact]
    public async Task Unsuspend_lifts_the_hold_without_starting()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();
        await panel.Provider.SuspendServerAsync(new(panel.Server, service), default);

        var lifted = await panel.Provider.UnsuspendServerAsync(panel.Account(service), default);
        var again = await panel.Provider.UnsuspendServerAsync(panel.Account(service), default);
        // Status is read before the start so that it shows what unsuspend alone left behind.
        string status = (await panel.DropletAsync(service))["status"]!.GetValue<string>();
        var start = await panel.Provider.StartServerAsync(panel.Account(service), default);

        Assert.Equal((PanelOutcome.Done, PanelOutcome.AlreadyDone), (lifted.Outcome, again.Outcome));
        Assert.Equal("off", status);
        // Start now succeeds, which proves the hold was lifted.
        Assert.Equal(PanelOutcome.Done, start.Outcome);
    }
}
