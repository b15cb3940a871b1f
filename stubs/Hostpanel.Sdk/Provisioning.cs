// Stand-in for the Hostpanel SDK: only the members the DigitalOcean plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The panel's transport, which gives a plug-in the HTTP clients it sends through.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient();
}

/// <summary>The server a service is provisioned on, as the panel keeps it.</summary>
public sealed record PanelServerConnection(string Hostname, int? Port, bool UseSsl, string ApiToken);

/// <summary>A provisioned service and the reference the plug-in gave it.</summary>
public sealed record PanelService(int ServiceId, string? ProvisioningRef);

/// <summary>One account a server lists.</summary>
public sealed record PanelAccount(string Reference, string Name, PanelAccountStatus Status, string Plan, string? Address);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePackageContext(
    PanelServerConnection Server, PanelService Service, VirtualServerPlan Package,
    IReadOnlyDictionary<string, string>? ProductOptions);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

public sealed record PanelListAccountsContext(PanelServerConnection Server, string? Cursor);

/// <summary>The outcome of a capability that answers with no value.</summary>
public sealed record PanelActionResult(PanelOutcome Outcome, PanelRefusalReason? Reason)
{
    public static PanelActionResult Done() => new(PanelOutcome.Done, null);

    public static PanelActionResult AlreadyDone() => new(PanelOutcome.AlreadyDone, null);

    public static PanelActionResult NotFound() => new(PanelOutcome.NotFound, null);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason);
}
