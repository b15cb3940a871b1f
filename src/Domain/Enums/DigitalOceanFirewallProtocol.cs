namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

/// <summary>The protocols a DigitalOcean firewall rule can match.</summary>
internal enum DigitalOceanFirewallProtocol
{
    /// <summary>TCP.</summary>
    Tcp,

    /// <summary>UDP.</summary>
    Udp,

    /// <summary>ICMP, which carries no ports.</summary>
    Icmp,
}
