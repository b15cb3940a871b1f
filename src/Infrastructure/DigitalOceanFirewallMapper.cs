/*
 * Translates between DigitalOcean firewall wire DTOs and domain objects. Reading runs ToPage,
 * ToFirewall, ToRuleSet, ToRule, and a firewall or rule that doesn't fit the domain model becomes
 * null instead of throwing. Writing runs ToBody, then ToWire, which throws for an undefined
 * protocol.
 */
using System.Globalization;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;

internal static class DigitalOceanFirewallMapper
{
    /// <summary>
    /// Keeps firewalls whose name equals name exactly and that map successfully, so a page can be
    /// empty even when the API returned entries; the total is null when meta is missing.
    /// </summary>
    public static DigitalOceanPage<DigitalOceanFirewall> ToPage(DigitalOceanFirewallsWire wire, int page, string name) =>
        new(
            (wire.Firewalls ?? [])
                .Where(firewall => firewall.Name == name)
                .Select(ToFirewall).OfType<DigitalOceanFirewall>()
                .ToList(),
            DigitalOceanWireMapper.NextPage(wire.Links, page),
            wire.Meta?.Total);

    /// <summary>
    /// The body attaches the firewall to exactly one droplet and sends its last list empty.
    /// </summary>
    public static DigitalOceanFirewallBodyWire ToBody(
        string name,
        long dropletId,
        DigitalOceanFirewallRuleSet rules) =>
        new(
            name,
            [.. rules.Inbound.Select(rule => ToWire(rule, inbound: true))],
            [.. rules.Outbound.Select(rule => ToWire(rule, inbound: false))],
            [dropletId],
            []);

    private static DigitalOceanFirewall? ToFirewall(DigitalOceanFirewallWire wire)
    {
        // The id must be a hyphenated GUID; re-formatting yields lowercase text, so an uppercase
        // wire id is normalised. A firewall with unmappable rules is still returned, carrying a
        // null rule set.
        if (!Guid.TryParseExact(wire.Id, "D", out var id) || string.IsNullOrEmpty(wire.Name)) return null;
        return new DigitalOceanFirewall(id.ToString("D", CultureInfo.InvariantCulture), wire.Name,
            wire.DropletIds ?? [], ToRuleSet(wire));
    }

    private static DigitalOceanFirewallRuleSet? ToRuleSet(DigitalOceanFirewallWire wire)
    {
        var inbound = (wire.InboundRules ?? []).Select(rule => ToRule(rule, rule.Sources)).ToList();
        var outbound = (wire.OutboundRules ?? []).Select(rule => ToRule(rule, rule.Destinations)).ToList();
        // All or nothing: one unmapped rule in either direction nulls the whole set, while missing
        // rule lists count as empty.
        if (inbound.Contains(null) || outbound.Contains(null)) return null;
        return new DigitalOceanFirewallRuleSet(
            inbound.OfType<DigitalOceanFirewallRule>().ToList(),
            outbound.OfType<DigitalOceanFirewallRule>().ToList());
    }

    private static DigitalOceanFirewallRule? ToRule(
        DigitalOceanFirewallRuleWire wire,
        DigitalOceanFirewallEndpointWire? other)
    {
        var protocol = wire.Protocol switch
        {
            "tcp" => DigitalOceanFirewallProtocol.Tcp,
            "udp" => DigitalOceanFirewallProtocol.Udp,
            "icmp" => DigitalOceanFirewallProtocol.Icmp,
            _ => (DigitalOceanFirewallProtocol?)null
        };
        var allow = wire.Action is null or "allow";
        // The peer must list at least one address and no tags or load balancer uids; one address
        // plus one tag, or a null peer, rejects the rule. Protocol matching is case-sensitive, and
        // any action other than null or "allow" also rejects.
        var otherIsAddressScoped = other?.Addresses is { Count: >0 }
            && other.Tags is not { Count: >0 } && other.LoadBalancerUids is not { Count: >0 };
        return protocol is { } value && allow && !string.IsNullOrEmpty(wire.Ports) && otherIsAddressScoped
            ? new DigitalOceanFirewallRule(value, wire.Ports, other?.Addresses ?? [])
            : null;
    }

    private static DigitalOceanFirewallRuleWire ToWire(DigitalOceanFirewallRule rule, bool inbound)
    {
        var protocol = rule.Protocol switch
        {
            DigitalOceanFirewallProtocol.Tcp => "tcp",
            DigitalOceanFirewallProtocol.Udp => "udp",
            DigitalOceanFirewallProtocol.Icmp => "icmp",
            _ => throw new ArgumentOutOfRangeException(nameof(rule), rule.Protocol, "The protocol is not defined.")
        };
        // Only addresses are sent; the endpoint fills the source slot for inbound rules and the
        // destination slot for outbound ones, the other staying null.
        var endpoint = new DigitalOceanFirewallEndpointWire(rule.Addresses, null, null);
        return new(protocol, rule.Ports, null, inbound ? endpoint : null, inbound ? null : endpoint);
    }
}
