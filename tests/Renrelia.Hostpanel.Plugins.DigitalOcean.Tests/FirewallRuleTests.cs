/*
 * Tests the pure conversions: TryBuild checks panel rules and writes them as a
 * DigitalOceanFirewallRuleSet of port strings and parsed addresses, ToHost reads a set back as
 * panel rules, and DigitalOceanFirewallMapper writes a request body and reads a page of firewalls.
 * One bad rule fails the whole build, and ports that ToHost cannot read throw InvalidAnswer.
 */
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;
using Direction = Hostpanel.Sdk.Plugins.Enums.VirtualServerFirewallDirection;
using Protocol = Hostpanel.Sdk.Plugins.Enums.VirtualServerFirewallProtocol;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>Building firewall rules from the panel's, and reading them back from the platform's.</summary>
public sealed class FirewallRuleTests
{
    /// <summary>
    /// Every rule built here accepts traffic, and a test that needs another action changes it with
    /// a with expression.
    /// </summary>
    private static VirtualServerFirewallRule Rule(Direction direction, Protocol protocol, int? from = null, int? to = null,
        string? address = null, string? description = null) =>
        new(direction, VirtualServerFirewallAction.Accept, protocol, from, to, address, description);

    /// <summary>
    /// With no ports the rule is written as "0", one port or equal bounds as "80", and a range as
    /// "8000-8080".
    /// </summary>
    [Theory]
    [InlineData(null, null, "0")]
    [InlineData(80, null, "80")]
    [InlineData(80, 80, "80")]
    [InlineData(8000, 8080, "8000-8080")]
    public void Ports_are_written_as_a_port_or_a_range(int? from, int? to, string ports)
    {
        Assert.True(DigitalOceanFirewallRules.TryBuild([Rule(Direction.Inbound, Protocol.Tcp, from, to)], out var set));

        Assert.Equal(ports, set.Inbound.Single().Ports);
    }

    /// <summary>
    /// Refused rules: ICMP with a port; an upper bound without a lower one; port 0; port 65536; a
    /// reversed range; any description; a partial address; a /33 prefix; two prefixes; an IPv6
    /// zone; an undefined direction.
    /// </summary>
    [Theory]
    [InlineData(Direction.Inbound, Protocol.Icmp, 8, null, null, null)]
    [InlineData(Direction.Inbound, Protocol.Tcp, null, 80, null, null)]
    [InlineData(Direction.Inbound, Protocol.Tcp, 0, null, null, null)]
    [InlineData(Direction.Outbound, Protocol.Udp, 1, 65536, null, null)]
    [InlineData(Direction.Inbound, Protocol.Tcp, 90, 80, null, null)]
    [InlineData(Direction.Inbound, Protocol.Tcp, null, null, null, "ssh")]
    [InlineData(Direction.Inbound, Protocol.Tcp, null, null, "10.1", null)]
    [InlineData(Direction.Inbound, Protocol.Tcp, null, null, "10.0.0.0/33", null)]
    [InlineData(Direction.Inbound, Protocol.Tcp, null, null, "10.0.0.0/8/8", null)]
    [InlineData(Direction.Inbound, Protocol.Tcp, null, null, "fe80::1%2", null)]
    [InlineData((Direction)7, Protocol.Tcp, null, null, null, null)]
    // A Drop rule: the platform's firewalls hold only the traffic they allow.
    [InlineData(Direction.Inbound, Protocol.Tcp, null, null, null, null, (VirtualServerFirewallAction)1)]
    public void Rules_the_platform_cannot_hold_are_refused(Direction direction, Protocol protocol, int? from, int? to,
        string? address, string? description, VirtualServerFirewallAction action = VirtualServerFirewallAction.Accept)
    {
        Assert.False(DigitalOceanFirewallRules.TryBuild(
            [Rule(Direction.Inbound, Protocol.Tcp, 22), Rule(direction, protocol, from, to, address, description) with { Action = action }], out var set));
        Assert.True(set.IsEmpty);
    }

    [Fact]
    public void Addresses_are_written_in_their_parsed_form()
    {
        DigitalOceanFirewallRules.TryBuild(
            [Rule(Direction.Inbound, Protocol.Tcp, address: "2001:DB8:0::1/64"), Rule(Direction.Inbound, Protocol.Udp, address: " 10.0.0.1 ")],
            out var set);

        // The IPv6 address is written in compressed lower case with its host bits kept
        // ("2001:DB8:0::1/64" becomes "2001:db8::1/64"), and the spaces around the IPv4 address
        // are trimmed.
        Assert.Equal(["2001:db8::1/64", "10.0.0.1"], set.Inbound.Select(rule => rule.Addresses.Single()));
    }

    [Fact]
    public void Only_an_unstated_side_is_opened_and_reads_back_as_none()
    {
        DigitalOceanFirewallRules.TryBuild([Rule(Direction.Outbound, Protocol.Udp, 53, null, "192.0.2.1")], out var oneSided);
        DigitalOceanFirewallRules.TryBuild([Rule(Direction.Inbound, Protocol.Tcp, 22), Rule(Direction.Outbound, Protocol.Icmp)], out var both);

        // With only an outbound rule stated, the inbound side is opened for TCP, UDP and ICMP, and
        // ToHost leaves those opened rules out. When both sides are stated, nothing is added.
        Assert.Equal([DigitalOceanFirewallProtocol.Tcp, DigitalOceanFirewallProtocol.Udp, DigitalOceanFirewallProtocol.Icmp],
            oneSided.Inbound.Select(rule => rule.Protocol));
        Assert.Equal([Rule(Direction.Outbound, Protocol.Udp, 53, null, "192.0.2.1")], DigitalOceanFirewallRules.ToHost(oneSided));
        Assert.Equal((1, 1), (both.Inbound.Count, both.Outbound.Count));
        Assert.Equal([Rule(Direction.Inbound, Protocol.Tcp, 22), Rule(Direction.Outbound, Protocol.Icmp)], DigitalOceanFirewallRules.ToHost(both));
    }

    [Fact]
    public void A_rule_with_several_addresses_reads_back_as_one_rule_each()
    {
        // One platform rule with two addresses reads back as two panel rules, one for each
        // address.
        var set = new DigitalOceanFirewallRuleSet([new(DigitalOceanFirewallProtocol.Tcp, "443", ["192.0.2.0/24", "198.51.100.7"])], []);

        Assert.Equal(["192.0.2.0/24", "198.51.100.7"], DigitalOceanFirewallRules.ToHost(set).Select(rule => rule.Address));
    }

    /// <summary>
    /// The ports are an open range, three numbers, and a port on an ICMP rule.
    /// </summary>
    [Theory]
    [InlineData(DigitalOceanFirewallProtocol.Tcp, "80-")]
    [InlineData(DigitalOceanFirewallProtocol.Tcp, "1-2-3")]
    [InlineData(DigitalOceanFirewallProtocol.Icmp, "8")]
    public void Ports_the_plug_in_cannot_read_fail_the_answer(object protocol, string ports)
    {
        var set = new DigitalOceanFirewallRuleSet([new((DigitalOceanFirewallProtocol)protocol, ports, ["192.0.2.1"])], []);

        var failure = Assert.Throws<DigitalOceanApiException>(() => DigitalOceanFirewallRules.ToHost(set));
        Assert.Equal(DigitalOceanApiFailureKind.InvalidAnswer, failure.Kind);
    }

    [Fact]
    public void The_platform_firewall_of_the_service_is_read_back_as_it_was_sent()
    {
        DigitalOceanFirewallRules.TryBuild([Rule(Direction.Inbound, Protocol.Tcp, 22, null, "203.0.113.0/24")], out var sent);
        // The serialized body with an id inserted after its opening brace gives a firewall as the
        // API would return it. The id is an upper-case GUID, and it is expected back in lower
        // case.
        string body = JsonSerializer.Serialize(DigitalOceanFirewallMapper.ToBody("hostpanel-5", 42, sent));
        string id = "0F0E0D0C-0B0A-0908-0706-050403020100";
        string own = body.Insert(1, $"\"id\":\"{id}\",");
        string tagged = $$$"""{"id":"{{{Guid.NewGuid()}}}","name":"hostpanel-5","inbound_rules":[{"protocol":"tcp","ports":"22","sources":{"addresses":["192.0.2.1"],"tags":["web"]}}]}""";
        string unnamed = """{"id":"not-a-guid","name":"hostpanel-5"}""";
        string other = $$"""{"id":"{{Guid.NewGuid()}}","name":"hostpanel-6"}""";
        // The list holds this service's own firewall, one with an id that is not a GUID, one whose
        // source has tags, and one of another service.
        var wire = JsonSerializer.Deserialize<DigitalOceanFirewallsWire>($"{{\"firewalls\":[{own},{unnamed},{tagged},{other}]}}")!;

        var page = DigitalOceanFirewallMapper.ToPage(wire, 1, "hostpanel-5");

        // The non-GUID id and the other name are dropped. The tagged firewall is kept, but with
        // Rules null because its rules cannot be read as panel rules.
        Assert.Equal(2, page.Items.Count);
        Assert.Equal(id.ToLowerInvariant(), page.Items[0].Id);
        Assert.Equal([42L], page.Items[0].DropletIds);
        Assert.True(page.Items[0].Rules!.IsSameAs(sent));
        Assert.Null(page.Items[1].Rules);
        Assert.Null(page.NextPage);
    }
}
