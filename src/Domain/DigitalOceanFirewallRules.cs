using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>The translation between the panel's firewall rules and the DigitalOcean firewall they become.</summary>
/// <remarks>
/// Every DigitalOcean rule names its addresses explicitly, while the panel's <c>null</c> address
/// means every IP address of both families. So a rule with no address becomes <c>0.0.0.0/0</c> and
/// <c>::/0</c> together, and a rule with no ports becomes an all-ports rule.
/// </remarks>
internal static class DigitalOceanFirewallRules
{
    /// <summary>The port declaration of a rule that covers every port.</summary>
    public const string AllPorts = "0";

    /// <summary>What a panel rule with no address becomes for an IPv4 host.</summary>
    public const string AnyIpv4 = "0.0.0.0/0";

    /// <summary>What a panel rule with no address becomes for an IPv6 host.</summary>
    public const string AnyIpv6 = "::/0";

    /// <summary>The range of port numbers accepted for a rule.</summary>
    private const int MinPort = 1;
    private const int MaxPort = 65535;

    /// <summary>The longest prefix each address family has, an IPv4 address being 32 bits, an IPv6 128.</summary>
    private const int MaxIpv4Prefix = 32;
    private const int MaxIpv6Prefix = 128;

    /// <summary>The number of dots an IPv4 address is written with.</summary>
    private const int Ipv4DotCount = 3;

    private const char RangeSeparator = '-';
    private const char PrefixSeparator = '/';

    /// <summary>The networks every rule with no address becomes: every IPv4 and every IPv6 host.</summary>
    private static readonly string[] AnyAddress = [AnyIpv4, AnyIpv6];

    /// <summary>The rules that let everything through: TCP, UDP and ICMP, on every port and every address.</summary>
    private static readonly DigitalOceanFirewallRule[] AllowAll =
    [
        new(DigitalOceanFirewallProtocol.Tcp, AllPorts, AnyAddress),
        new(DigitalOceanFirewallProtocol.Udp, AllPorts, AnyAddress),
        new(DigitalOceanFirewallProtocol.Icmp, AllPorts, AnyAddress)
    ];

    /// <summary>The DigitalOcean rule set built from the panel's rules.</summary>
    /// <remarks>
    /// Every panel rule becomes one rule. When one direction holds rules and the other none, the empty
    /// direction gets the allow-all rules; a set with no rules at all stays empty.
    /// <para>
    /// It returns <c>false</c>, with an empty set, for a panel rule the plugin cannot build: an unknown
    /// protocol, a description, an action other than accept, an undefined direction, ports it cannot
    /// express, or an address that is not an IP address.
    /// </para>
    /// </remarks>
    public static bool TryBuild(
        IReadOnlyList<VirtualServerFirewallRule> rules,
        out DigitalOceanFirewallRuleSet set)
    {
        // Assigned first so that every false return leaves the empty set.
        set = new DigitalOceanFirewallRuleSet([], []);
        var inbound = new List<DigitalOceanFirewallRule>();
        var outbound = new List<DigitalOceanFirewallRule>();

        foreach (var rule in rules)
        {
            if (!TryBuildRule(rule, out var built))
            {
                return false;
            }

            (rule.Direction == VirtualServerFirewallDirection.Inbound ? inbound : outbound).Add(built);
        }

        // Only the empty side of a one-sided set gets the allow-all rules, and Stated drops them
        // again on reading. So a single inbound TCP 22 rule goes out as that rule plus three
        // outbound allow-all rules, and comes back as the single inbound rule.
        if (outbound.Count == 0 && inbound.Count > 0)
        {
            outbound.AddRange(AllowAll);
        }
        else if (inbound.Count == 0 && outbound.Count > 0)
        {
            inbound.AddRange(AllowAll);
        }

        set = new DigitalOceanFirewallRuleSet(inbound, outbound);
        return true;
    }

    /// <summary>Reads a firewall's rules back as the panel's rules.</summary>
    /// <remarks>
    /// A direction holding exactly the allow-all rules reads back as no rules. A rule covering every
    /// IPv4 and IPv6 address reads back as a rule with a <c>null</c> address. A port declaration it
    /// cannot read throws <see cref="DigitalOceanApiException"/> with
    /// <see cref="DigitalOceanApiFailureKind.InvalidAnswer"/>.
    /// </remarks>
    public static IReadOnlyList<VirtualServerFirewallRule> ToHost(DigitalOceanFirewallRuleSet set)
    {
        var rules = new List<VirtualServerFirewallRule>();

        // Inbound rules come first, then outbound. A direction holding exactly the three allow-all
        // rules in their order reads back as none, whether the panel stated them or TryBuild added
        // them.
        rules.AddRange(Stated(set.Inbound)
            .SelectMany(rule => ToHost(VirtualServerFirewallDirection.Inbound, rule)));
        rules.AddRange(Stated(set.Outbound)
            .SelectMany(rule => ToHost(VirtualServerFirewallDirection.Outbound, rule)));

        return rules;
    }

    /// <summary>The DigitalOcean rule a panel rule becomes, or <c>false</c> when the plugin cannot build it.</summary>
    private static bool TryBuildRule(VirtualServerFirewallRule rule, out DigitalOceanFirewallRule built)
    {
        // Fills the out parameter; callers read it only when true is returned.
        built = new DigitalOceanFirewallRule(DigitalOceanFirewallProtocol.Tcp, AllPorts, AnyAddress);

        var protocol = rule.Protocol switch
        {
            VirtualServerFirewallProtocol.Tcp => (DigitalOceanFirewallProtocol?)DigitalOceanFirewallProtocol.Tcp,
            VirtualServerFirewallProtocol.Udp => DigitalOceanFirewallProtocol.Udp,
            VirtualServerFirewallProtocol.Icmp => DigitalOceanFirewallProtocol.Icmp,
            _ => null
        };

        // An undefined direction is refused here because, when the rule is added, anything not
        // inbound is filed as outbound.
        if (protocol is not { } dropletProtocol
            || !string.IsNullOrEmpty(rule.Description)
            || rule.Action != VirtualServerFirewallAction.Accept
            || !Enum.IsDefined(rule.Direction))
        {
            return false;
        }

        if (!TryPorts(dropletProtocol, rule.PortFrom, rule.PortTo, out var ports)
            || !TryAddresses(rule.Address, out var addresses))
        {
            return false;
        }

        built = new DigitalOceanFirewallRule(dropletProtocol, ports, addresses);
        return true;
    }

    /// <summary>The port declaration a panel rule's ports become: one port, a range, or all ports.</summary>
    /// <remarks>ICMP rules carry no ports, so an ICMP rule naming a port cannot be built.</remarks>
    private static bool TryPorts(DigitalOceanFirewallProtocol protocol, int? fromPort, int? toPort, out string ports)
    {
        ports = AllPorts;

        if (fromPort is null && toPort is null)
        {
            return true;
        }

        // Once either port is set, a first port is required. A last port alone, a port out of
        // range, or a last port below the first is refused; a null last port passes these
        // comparisons.
        if (protocol == DigitalOceanFirewallProtocol.Icmp
            || fromPort is not { } from
            || from is < MinPort or > MaxPort
            || toPort is < MinPort or > MaxPort
            || toPort < from)
        {
            return false;
        }

        var first = from.ToString(CultureInfo.InvariantCulture);
        // 80 with no last port, or with 80 as the last port, gives "80"; 8000 to 8080 gives
        // "8000-8080". Since MinPort is 1, a built port is never "0", the all-ports declaration.
        ports = toPort is null || toPort == from ? first : $"{first}{RangeSeparator}{toPort.Value.ToString(CultureInfo.InvariantCulture)}";
        return true;
    }

    /// <summary>The addresses a panel rule's address becomes: one address or network, or every host of both families.</summary>
    /// <remarks>The address is written back in its normalised form, with its prefix when it has one.</remarks>
    private static bool TryAddresses(string? address, out IReadOnlyList<string> addresses)
    {
        addresses = AnyAddress;

        if (address is null)
        {
            return true;
        }

        // More than one slash is refused.
        var halves = address.Trim().Split(PrefixSeparator);
        if (halves.Length > 2 || !TryIp(halves[0], out var ip))
        {
            return false;
        }

        if (halves.Length == 1)
        {
            addresses = [ip.ToString()];
            return true;
        }

        var maximum = ip.AddressFamily == AddressFamily.InterNetwork ? MaxIpv4Prefix : MaxIpv6Prefix;
        if (!int.TryParse(halves[1], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) || prefix > maximum)
        {
            return false;
        }

        addresses = [ip + "/" + prefix.ToString(CultureInfo.InvariantCulture)];
        return true;
    }

    /// <summary>Reads an address only when it is written out in full for its family.</summary>
    /// <remarks>
    /// The framework also accepts shortened IPv4 forms such as <c>10.1</c>, so an IPv4 address must be
    /// written with three dots and an IPv6 address with a colon; an address with a scope id is refused.
    /// </remarks>
    private static bool TryIp(string text, out IPAddress ip)
    {
        ip = IPAddress.None;

        if (!IPAddress.TryParse(text, out var parsed) || text.Contains('%'))
        {
            return false;
        }

        // "10.1" parses as an IPv4 address but has one dot, so it is refused.
        var familyIsAsWritten = parsed.AddressFamily == AddressFamily.InterNetwork
            ? text.Count(character => character == '.') == Ipv4DotCount
            : text.Contains(':');

        // Set even when the family check fails; the caller reads it only on true.
        ip = parsed;
        return familyIsAsWritten;
    }

    /// <summary>The rules as the panel stated them: none when they are exactly the allow-all rules.</summary>
    private static IReadOnlyList<DigitalOceanFirewallRule> Stated(IReadOnlyList<DigitalOceanFirewallRule> rules)
        => rules.Count != AllowAll.Length || !rules.Zip(AllowAll).All(pair => pair.First.IsSameAs(pair.Second))
            ? rules
            : [];

    /// <summary>One DigitalOcean rule as the panel's: a panel rule per address, or one with no address when it covers every address.</summary>
    private static List<VirtualServerFirewallRule> ToHost(VirtualServerFirewallDirection direction, DigitalOceanFirewallRule rule)
    {
        var (firstPort, lastPort) = ReadPorts(rule);
        var protocol = rule.Protocol switch
        {
            DigitalOceanFirewallProtocol.Tcp => VirtualServerFirewallProtocol.Tcp,
            DigitalOceanFirewallProtocol.Udp => VirtualServerFirewallProtocol.Udp,
            DigitalOceanFirewallProtocol.Icmp => VirtualServerFirewallProtocol.Icmp,
            _ => throw new ArgumentOutOfRangeException(nameof(rule), rule.Protocol, "The protocol is not defined."),
        };

        var addresses = rule.Addresses.Count == AnyAddress.Length && AnyAddress.All(network => rule.Addresses.Contains(network, StringComparer.OrdinalIgnoreCase))
            ? [null]
            : rule.Addresses.Cast<string?>().ToList();

        // Every rule reads back as accept with no description, the only kind TryBuild builds.
        return addresses.Select(address => new VirtualServerFirewallRule(
            direction, VirtualServerFirewallAction.Accept, protocol, firstPort, lastPort, address, null)).ToList();
    }

    /// <summary>The ports a DigitalOcean rule holds: none for an all-ports rule, one or a range for another.</summary>
    private static (int? First, int? Last) ReadPorts(DigitalOceanFirewallRule rule)
    {
        if (rule.Ports == AllPorts)
        {
            return (null, null);
        }

        // A part that does not parse becomes 0, which the range check below refuses. "8000-8080"
        // reads as (8000, 8080), "80" as (80, null), and "80-" is refused.
        var parsed = rule.Ports.Split(RangeSeparator)
            .Select(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var port) ? port : 0)
            .ToList();

        // ICMP rules never carry ports, and more than two parts is not a range.
        if (rule.Protocol is DigitalOceanFirewallProtocol.Icmp || parsed.Count is not (1 or 2) || parsed.Any(port => port is < MinPort or > MaxPort))
        {
            throw new DigitalOceanApiException(DigitalOceanApiFailureKind.InvalidAnswer, "the firewall holds ports the plugin cannot read");
        }

        return (parsed[0], parsed.Count == 2 ? parsed[1] : null);
    }
}
