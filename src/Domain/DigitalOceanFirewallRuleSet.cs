namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>A firewall's rules, inbound and outbound.</summary>
internal sealed record DigitalOceanFirewallRuleSet(
    IReadOnlyList<DigitalOceanFirewallRule> Inbound,
    IReadOnlyList<DigitalOceanFirewallRule> Outbound)
{
    /// <summary>Whether the set holds no rules at all, in either direction.</summary>
    public bool IsEmpty => Inbound.Count == 0 && Outbound.Count == 0;

    /// <summary>Whether the set declares the same rules as another one, in the same order.</summary>
    public bool IsSameAs(DigitalOceanFirewallRuleSet other)
        => Same(Inbound, other.Inbound) && Same(Outbound, other.Outbound);

    /// <summary>
    /// Order matters: the lists must have the same length and match rule by rule, so the same rules
    /// in another order count as different.
    /// </summary>
    private static bool Same(IReadOnlyList<DigitalOceanFirewallRule> left, IReadOnlyList<DigitalOceanFirewallRule> right)
        => left.Count == right.Count && left.Zip(right).All(pair => pair.First.IsSameAs(pair.Second));
}
