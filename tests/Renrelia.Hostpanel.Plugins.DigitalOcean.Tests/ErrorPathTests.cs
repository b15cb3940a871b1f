/*
 * Checks the ways the provider's jobs fail: a token the API refuses, input refused before any
 * request is made, a droplet that is not found, a droplet busy with an action, and a cursor the
 * plug-in did not issue. The panels come from SharedAsync, from Unreachable (where any request
 * would throw, so a plain refusal proves that no request was sent), and from an API started here
 * with slow actions.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>The error paths the jobs rest on: refused tokens, refused input, missing and busy droplets, bad cursors.</summary>
public sealed class ErrorPathTests
{
    [Fact]
    public async Task A_refused_token_is_reported_as_such()
    {
        DigitalOceanPanel wrong = await DigitalOceanPanel.SharedAsync(token: "wrong-token");

        // The same refused token shows up differently per job: the connection test reports
        // CredentialsRejected as its Failure, while the plans job reports AccessDenied as its
        // Reason.
        var connection = await wrong.Provider.TestServerConnectionAsync(new(wrong.Server), default);
        var plans = await wrong.Provider.ListPlansAsync(new(wrong.Server), default);

        Assert.Equal(PanelConnectionOutcome.CredentialsRejected, connection.Failure);
        Assert.Equal(PanelRefusalReason.AccessDenied, plans.Reason);
    }

    [Fact]
    public async Task Input_the_plug_in_refuses_costs_no_request()
    {
        // Nothing listens where this panel's requests would go, so any request would throw.
        DigitalOceanPanel panel = DigitalOceanPanel.Unreachable();
        var service = DigitalOceanPanel.NewService();
        // The defaults are all valid, so each call below changes one argument and checks the
        // reason that this one change alone causes.
        async Task<PanelRefusalReason?> Create(string name = "web", string plan = "s-1vcpu-1gb", string image = "debian-12-x64",
            string password = "Str0ng-Passw0rd!", string? key = null) => (await panel.Provider.CreateServerAsync(
            new(panel.Server, service, name, new(plan, null, null, null), image, password, key, null, null), default)).Reason;

        // An upper-case letter and an underscore make "Web_1" no host name. A slug with a capital
        // and a space gives PackageNotFound, an empty image gives TemplateNotFound, a newline
        // gives InvalidPassword, and a key of an unknown type gives RefusedByPanel.
        Assert.Equal(PanelRefusalReason.InvalidInput, await Create(name: "Web_1"));
        Assert.Equal(PanelRefusalReason.PackageNotFound, await Create(plan: "S 1"));
        Assert.Equal(PanelRefusalReason.TemplateNotFound, await Create(image: ""));
        Assert.Equal(PanelRefusalReason.InvalidPassword, await Create(password: "line\nbreak"));
        Assert.Equal(PanelRefusalReason.RefusedByPanel, await Create(key: "rsa-key AAAA"));
        // A blank snapshot name gives InvalidInput, and an ICMP rule with a port gives
        // InvalidCommand.
        Assert.Equal(PanelRefusalReason.InvalidInput,
            (await panel.Provider.CreateSnapshotAsync(new(panel.Server, service, " "), default)).Reason);
        Assert.Equal(PanelRefusalReason.InvalidCommand, (await panel.Provider.SetFirewallRulesAsync(new(panel.Server, service,
            [new(VirtualServerFirewallDirection.Inbound, VirtualServerFirewallAction.Accept, VirtualServerFirewallProtocol.Icmp, 8, null, null, null)]), default)).Reason);
        // A reference that is not a numeric id is answered as NotFound without any request.
        Assert.Equal(PanelOutcome.NotFound, (await panel.Provider.StartServerAsync(panel.Account(service with { ProvisioningRef = "not-an-id" }), default)).Outcome);
        // A connection the plug-in cannot use is never tried: plain HTTP, another host, another port, a token with a space.
        foreach (PanelServerConnection unusable in new PanelServerConnection[]
                 {
                     panel.Server with { UseSsl = false }, panel.Server with { Hostname = "example.com" },
                     panel.Server with { Port = 8443 }, panel.Server with { ApiToken = "two words" },
                 })
        {
            // Each unusable connection gives CredentialsInvalid for the connection test and
            // Unavailable for a job, and it throws nothing even though the panel is unreachable.
            Assert.Equal(PanelConnectionOutcome.CredentialsInvalid,
                (await panel.Provider.TestServerConnectionAsync(new(unusable), default)).Failure);
            Assert.Equal(PanelRefusalReason.Unavailable, (await panel.Provider.StartServerAsync(new(unusable, service), default)).Reason);
        }
    }

    [Fact]
    public async Task A_droplet_that_is_not_found_is_answered_per_job()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        // "999999999" is a well-formed reference for which the shared API has no droplet; both
        // jobs report NotFound as their outcome instead of throwing.
        var gone = DigitalOceanPanel.NewService("999999999");
        var untagged = DigitalOceanPanel.NewService();

        Assert.Equal(PanelOutcome.NotFound, (await panel.Provider.StartServerAsync(panel.Account(gone), default)).Outcome);
        Assert.Equal(PanelOutcome.NotFound, (await panel.Provider.GetServerUsageAsync(panel.Account(untagged), default)).Outcome);
    }

    [Fact]
    public async Task A_busy_droplet_is_not_changed()
    {
        // Actions here take long enough that the stopped droplet is still powering on throughout.
        await using var api = await DigitalOceanPanel.StartAsync(actionSeconds: 2);
        var panel = new DigitalOceanPanel(api.Port);
        var service = await panel.CreateAsync();
        // The steps run in order: stop, snapshot, wait until settled and read the snapshot id, and
        // only then send a raw power_on. This keeps the droplet busy only for the three calls
        // under test.
        await panel.Provider.StopServerAsync(panel.Account(service), default);
        await panel.Provider.CreateSnapshotAsync(new(panel.Server, service, "kept"), default);
        await panel.SettledAsync(service);
        string snapshot = (await panel.Provider.ListSnapshotsAsync(panel.Account(service), default)).Value![0].Id;
        await panel.SendAsync(HttpMethod.Post, $"droplets/{service.ProvisioningRef}/actions", """{"type":"power_on"}""");

        var start = await Assert.ThrowsAsync<DigitalOceanApiException>(() => panel.Provider.StartServerAsync(panel.Account(service), default));
        var suspend = await Assert.ThrowsAsync<DigitalOceanApiException>(() => panel.Provider.SuspendServerAsync(new(panel.Server, service), default));
        var restore = await Assert.ThrowsAsync<DigitalOceanApiException>(() =>
            panel.Provider.RestoreSnapshotAsync(new(panel.Server, service, snapshot), default));

        // All three jobs throw the Busy kind instead of returning a refusal.
        Assert.All(new[] { start.Kind, suspend.Kind, restore.Kind }, kind => Assert.Equal(DigitalOceanApiFailureKind.Busy, kind));
        // Neither the suspend nor the restore that was refused left its key in the store.
        Assert.Null(await panel.Store.GetAsync(DigitalOceanStoreKeys.Suspended(service.ServiceId), default));
        Assert.Null(await panel.Store.GetAsync(DigitalOceanStoreKeys.Pending(service.ServiceId, DigitalOceanPendingKind.Restore), default));
    }

    [Theory]
    [InlineData("0")]
    [InlineData("next")]
    public async Task A_cursor_the_plug_in_did_not_issue_is_refused(string cursor)
    {
        DigitalOceanPanel panel = DigitalOceanPanel.Unreachable();

        await Assert.ThrowsAsync<ArgumentException>(() => panel.Provider.ListServersAsync(new(panel.Server, cursor), default));
    }
}
