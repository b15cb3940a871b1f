// Stand-in for the Hostpanel SDK: only the members the DigitalOcean plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.VirtualServers;

/// <summary>Capability markers the panel discovers a plug-in's virtual-server features by.</summary>
public interface IVirtualServerListPlugin;

public interface IVirtualServerLocationPlugin;

public interface IVirtualServerSnapshotPlugin;

public interface IVirtualServerFirewallPlugin;

public sealed record VirtualServerPlan(string Name, int? Cpus, long? MemoryBytes, long? DiskBytes);

public sealed record VirtualServerImage(string Id, string Name);

public sealed record VirtualServerLocation(string Id, string Name)
{
    /// <summary>The names of the plans offered in the location.</summary>
    public IReadOnlyList<string> AvailablePlans { get; init; } = [];
}

public sealed record VirtualServerInstance(string Reference, string? Ipv4Address, string? Ipv6Address, string? RootPassword);

public sealed record VirtualServerRootPassword(string Password);

public sealed record VirtualServerConsole(string Address);

public sealed record VirtualServerUsage(
    VirtualServerPowerState? PowerState,
    double? CpuPercent,
    long? MemoryUsedBytes,
    long? MemoryTotalBytes,
    long? DiskUsedBytes,
    long? DiskTotalBytes,
    long? TransferUsedBytes,
    long? TransferTotalBytes,
    DateTimeOffset ReadAt);

public sealed record VirtualServerRestorePoint(string Id, string Name, DateTimeOffset? CreatedAt, long? SizeBytes);

public sealed record VirtualServerFirewallRule(
    VirtualServerFirewallDirection Direction,
    VirtualServerFirewallAction Action,
    VirtualServerFirewallProtocol Protocol,
    int? PortFrom,
    int? PortTo,
    string? Address,
    string? Description);

public sealed record VirtualServerCreateContext(
    PanelServerConnection Server,
    PanelService Service,
    string Name,
    VirtualServerPlan Plan,
    string ImageId,
    string RootPassword,
    string? SshPublicKey,
    string? LocationId,
    IReadOnlyDictionary<string, string>? ProductOptions);

public sealed record VirtualServerCatalogContext(PanelServerConnection Server);

public sealed record VirtualServerRebuildContext(PanelServerConnection Server, PanelService Service);

public sealed record VirtualServerRestorePointCreateContext(PanelServerConnection Server, PanelService Service, string Name);

public sealed record VirtualServerRestorePointContext(PanelServerConnection Server, PanelService Service, string RestorePointId);

public sealed record VirtualServerFirewallContext(
    PanelServerConnection Server, PanelService Service, IReadOnlyList<VirtualServerFirewallRule> Rules);
