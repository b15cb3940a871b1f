// Stand-in for the Hostpanel SDK: only the members the DigitalOcean plug-in calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>How a capability ended.</summary>
public enum PanelOutcome { Done, AlreadyDone, NotFound, Refused, NotSupported }

/// <summary>Why a capability refused.</summary>
public enum PanelRefusalReason
{
    AccessDenied,
    GuestNotRunning,
    InvalidCommand,
    InvalidInput,
    InvalidPassword,
    PackageNotFound,
    RefusedByPanel,
    Rejected,
    ServiceSuspended,
    TemplateNotFound,
    Unavailable,
}

/// <summary>Why a connection test failed.</summary>
public enum PanelConnectionOutcome { CredentialsInvalid, CredentialsRejected, Unexpected }

/// <summary>The state of an account the server lists.</summary>
public enum PanelAccountStatus { Active, Suspended }

/// <summary>The power state of a virtual server.</summary>
public enum VirtualServerPowerState { Running, Shutdown, Provisioning, Suspended }

/// <summary>The direction of traffic a firewall rule matches.</summary>
public enum VirtualServerFirewallDirection { Inbound, Outbound }

/// <summary>What a firewall rule does with the traffic it matches.</summary>
public enum VirtualServerFirewallAction { Accept }

/// <summary>The protocol a firewall rule matches.</summary>
public enum VirtualServerFirewallProtocol { Tcp, Udp, Icmp }

/// <summary>Why a bounded HTTP exchange failed.</summary>
public enum PluginHttpFault { TooLarge, InvalidAnswer, TimedOut, Unreachable }
