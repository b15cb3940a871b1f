// Stand-in for the Hostpanel SDK: only the members the DigitalOcean plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The outcome of a capability that answers with a value.</summary>
public sealed record ValueResult<T, TReason>(PanelOutcome Outcome, T? Value, TReason? Reason)
    where T : class
    where TReason : struct, Enum
{
    public static ValueResult<T, TReason> Done(T value) => new(PanelOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> NotFound() => new(PanelOutcome.NotFound, null, null);

    public static ValueResult<T, TReason> NotSupported() => new(PanelOutcome.NotSupported, null, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOutcome.Refused, null, reason);
}

/// <summary>The outcome of a connection test.</summary>
public sealed record PanelConnectionTestResult(bool IsConnected, PanelConnectionOutcome? Failure, string? Version, int? AccountCount)
{
    public static PanelConnectionTestResult Connected(string? version, int? accountCount) => new(true, null, version, accountCount);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome failure) => new(false, failure, null, null);
}

/// <summary>One page of the accounts a server lists, with the cursor of the next page.</summary>
public sealed record PanelAccountListResult(
    PanelOutcome Outcome, IReadOnlyList<PanelAccount>? Accounts, string? NextCursor, PanelRefusalReason? Reason)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor) =>
        new(PanelOutcome.Done, accounts, nextCursor, null);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, null, null, reason);
}
