/*
 * Runs the firewall jobs against the shared API, checking that every field of a rule reads back,
 * and that setting rules creates the droplet's firewall, leaves it alone, narrows it and clears
 * it. A set that changes nothing reports AlreadyDone, and the raw firewall is read from the API by
 * its name hostpanel-{ServiceId}.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>Reading and setting the droplet's firewall.</summary>
public sealed class FirewallJobTests
{
    /// <summary>
    /// SSH from one IPv4 range, and a port range of 80 to 443 from any address.
    /// </summary>
    private static readonly VirtualServerFirewallRule[] Rules =
    [
        new(VirtualServerFirewallDirection.Inbound, VirtualServerFirewallAction.Accept, VirtualServerFirewallProtocol.Tcp, 22, null, "203.0.113.0/24", null),
        new(VirtualServerFirewallDirection.Inbound, VirtualServerFirewallAction.Accept, VirtualServerFirewallProtocol.Tcp, 80, 443, null, null),
    ];

    [Fact]
    public async Task Get_reads_back_each_field_of_the_droplet_firewall_rules()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();
        // An outbound UDP rule with a port range and an IPv6 range is added, so that both
        // directions and both address families go through the round trip.
        VirtualServerFirewallRule[] rules =
        [
            Rules[0],
            new(VirtualServerFirewallDirection.Outbound, VirtualServerFirewallAction.Accept, VirtualServerFirewallProtocol.Udp, 53, 54, "2001:db8::/32", null),
        ];
        await panel.Provider.SetFirewallRulesAsync(new(panel.Server, service, rules), default);

        var read = await panel.Provider.GetFirewallRulesAsync(panel.Account(service), default);

        Assert.Equal(PanelOutcome.Done, read.Outcome);
        // Records compare by value, so this checks every field of every rule, in order.
        Assert.Equal(rules, read.Value);
    }

    [Fact]
    public async Task Set_creates_replaces_and_clears_the_droplet_firewall()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();

        var created = await panel.Provider.SetFirewallRulesAsync(new(panel.Server, service, Rules), default);
        var same = await panel.Provider.SetFirewallRulesAsync(new(panel.Server, service, Rules), default);
        var read = await panel.Provider.GetFirewallRulesAsync(panel.Account(service), default);
        var firewall = (await panel.SendAsync(HttpMethod.Get, "firewalls?per_page=200"))["firewalls"]!.AsArray()
            .Single(f => f!["name"]!.GetValue<string>() == $"hostpanel-{service.ServiceId}")!;
        var replaced = await panel.Provider.SetFirewallRulesAsync(new(panel.Server, service, Rules[..1]), default);
        var narrowed = await panel.Provider.GetFirewallRulesAsync(panel.Account(service), default);
        var cleared = await panel.Provider.SetFirewallRulesAsync(new(panel.Server, service, []), default);
        var none = await panel.Provider.SetFirewallRulesAsync(new(panel.Server, service, []), default);

        // A repeated set and a second clear change nothing and report AlreadyDone, while the first
        // set, the narrowing and the first clear report Done.
        Assert.Equal([PanelOutcome.Done, PanelOutcome.AlreadyDone, PanelOutcome.Done, PanelOutcome.Done, PanelOutcome.AlreadyDone],
            new[] { created.Outcome, same.Outcome, replaced.Outcome, cleared.Outcome, none.Outcome });
        Assert.Equal(Rules, read.Value);
        Assert.Equal(Rules[..1], narrowed.Value);
        // The panel stated no outbound rule, so every outbound address stays open.
        Assert.Equal(3, firewall["outbound_rules"]!.AsArray().Count);
        // The firewall is attached to this service's droplet by its reference.
        Assert.Equal(service.ProvisioningRef, firewall["droplet_ids"]![0]!.ToString());
        // After clearing, reading the rules gives an empty list rather than a failure.
        Assert.Empty((await panel.Provider.GetFirewallRulesAsync(panel.Account(service), default)).Value!);
    }
}
