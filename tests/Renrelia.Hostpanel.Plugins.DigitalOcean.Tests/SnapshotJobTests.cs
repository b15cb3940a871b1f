/*
 * Tests the snapshot jobs on droplets made for each test, most of them set up by
 * WithSnapshotAsync. Snapshot and restore run as platform actions, so the provider keeps a pending
 * record in the store under DigitalOceanStoreKeys.Pending. It answers AlreadyDone while that
 * action is under way or after it has finished. One test writes the record by hand to act out an
 * attempt whose answer was lost. A snapshot id works only on its own droplet, and counting rebuild
 * actions proves that no retry started a second restore.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>The snapshot list, create, restore and delete.</summary>
public sealed class SnapshotJobTests
{
    [Fact]
    public async Task List_gives_the_droplet_snapshots_as_restore_points()
    {
        (DigitalOceanPanel panel, PanelService service) = await WithSnapshotAsync("nightly");

        var listed = await panel.Provider.ListSnapshotsAsync(panel.Account(service), default);

        var point = Assert.Single(listed.Value!);
        Assert.Equal("nightly", point.Name);
        // The expected size is 2.5 gibibytes, which is 2684354560 bytes.
        Assert.Equal((long)(2.5 * (1L << 30)), point.SizeBytes);
        Assert.NotNull(point.CreatedAt);
    }

    [Fact]
    public async Task Create_starts_one_snapshot_and_a_retry_does_not_start_another()
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();

        var taken = await panel.Provider.CreateSnapshotAsync(new(panel.Server, service, "before upgrade"), default);
        // This call comes while the first snapshot is still running, so it must not start another.
        var whileRunning = await panel.Provider.CreateSnapshotAsync(new(panel.Server, service, "before upgrade"), default);
        await panel.SettledAsync(service);
        // After the action settles, the same request still answers AlreadyDone, and only one
        // snapshot exists.
        var afterwards = await panel.Provider.CreateSnapshotAsync(new(panel.Server, service, "before upgrade"), default);

        Assert.Equal([PanelOutcome.Done, PanelOutcome.AlreadyDone, PanelOutcome.AlreadyDone],
            new[] { taken.Outcome, whileRunning.Outcome, afterwards.Outcome });
        var snapshots = await panel.SendAsync(HttpMethod.Get, $"droplets/{service.ProvisioningRef}/snapshots");
        Assert.Equal("before upgrade", Assert.Single(snapshots["snapshots"]!.AsArray())!["name"]!.GetValue<string>());
    }

    [Fact]
    public async Task Restore_rebuilds_from_the_snapshot_once()
    {
        (DigitalOceanPanel panel, PanelService service) = await WithSnapshotAsync("golden");
        // A restore point carries the platform's snapshot id as a string.
        string id = (await panel.Provider.ListSnapshotsAsync(panel.Account(service), default)).Value![0].Id;

        var restored = await panel.Provider.RestoreSnapshotAsync(new(panel.Server, service, id), default);
        var whileRunning = await panel.Provider.RestoreSnapshotAsync(new(panel.Server, service, id), default);
        // Waiting for the droplet to settle gives the rebuilt droplet, whose image id must be the
        // snapshot's.
        var droplet = await panel.SettledAsync(service);

        Assert.Equal((PanelOutcome.Done, PanelOutcome.AlreadyDone), (restored.Outcome, whileRunning.Outcome));
        Assert.Equal(id, droplet["image"]!["id"]!.ToString());
        // A single rebuild in the droplet's actions shows that the second restore started nothing.
        Assert.Equal(1, await RebuildsAsync(panel, service));
    }

    [Fact]
    public async Task Restore_after_a_lost_answer_finds_the_started_rebuild()
    {
        (DigitalOceanPanel panel, PanelService service) = await WithSnapshotAsync("golden");
        string id = (await panel.Provider.ListSnapshotsAsync(panel.Account(service), default)).Value![0].Id;
        // This time is taken before the restore, so the intent's time is no later than the rebuild
        // it covers.
        DateTimeOffset before = DateTimeOffset.UtcNow;
        await panel.Provider.RestoreSnapshotAsync(new(panel.Server, service, id), default);
        await panel.SettledAsync(service);
        // What an attempt that stopped after its request leaves behind: the intent alone.
        await panel.Store.SetAsync(DigitalOceanStoreKeys.Pending(service.ServiceId, DigitalOceanPendingKind.Restore),
            DigitalOceanPendingAction.Intent($"web-{service.ServiceId}", before).ToStoreValue(), default);

        // With only an intent and no action id in the store, the provider must find the rebuild
        // begun since the intent's time among the droplet's actions instead of starting another.
        var retried = await panel.Provider.RestoreSnapshotAsync(new(panel.Server, service, id), default);

        Assert.Equal(PanelOutcome.AlreadyDone, retried.Outcome);
        Assert.Equal(1, await RebuildsAsync(panel, service));
    }

    [Fact]
    public async Task Restore_refuses_another_droplet_snapshot_and_a_suspended_service()
    {
        (DigitalOceanPanel panel, PanelService service) = await WithSnapshotAsync("golden");
        // A second droplet whose restore names the first droplet's snapshot.
        var other = await panel.CreateAsync();
        string id = (await panel.Provider.ListSnapshotsAsync(panel.Account(service), default)).Value![0].Id;

        var foreign = await panel.Provider.RestoreSnapshotAsync(new(panel.Server, other, id), default);
        await panel.Provider.SuspendServerAsync(new(panel.Server, service), default);
        var suspended = await panel.Provider.RestoreSnapshotAsync(new(panel.Server, service, id), default);

        // A snapshot id from another droplet answers NotFound.
        Assert.Equal(PanelOutcome.NotFound, foreign.Outcome);
        Assert.Equal(PanelRefusalReason.ServiceSuspended, suspended.Reason);
        // Neither droplet got a rebuild.
        Assert.Equal(0, await RebuildsAsync(panel, service) + await RebuildsAsync(panel, other));
    }

    [Fact]
    public async Task Delete_removes_only_the_droplet_own_snapshot()
    {
        (DigitalOceanPanel panel, PanelService service) = await WithSnapshotAsync("old");
        string id = (await panel.Provider.ListSnapshotsAsync(panel.Account(service), default)).Value![0].Id;

        // A delete from another service's droplet answers NotFound and leaves the snapshot, as the
        // list read next shows.
        var foreign = await panel.Provider.DeleteSnapshotAsync(new(panel.Server, await panel.CreateAsync(), id), default);
        var kept = (await panel.Provider.ListSnapshotsAsync(panel.Account(service), default)).Value!;
        var deleted = await panel.Provider.DeleteSnapshotAsync(new(panel.Server, service, id), default);
        // A second delete finds nothing and answers NotFound, not AlreadyDone.
        var again = await panel.Provider.DeleteSnapshotAsync(new(panel.Server, service, id), default);

        Assert.Equal((PanelOutcome.NotFound, PanelOutcome.Done, PanelOutcome.NotFound), (foreign.Outcome, deleted.Outcome, again.Outcome));
        Assert.Equal(id, Assert.Single(kept).Id);
        Assert.Empty((await panel.Provider.ListSnapshotsAsync(panel.Account(service), default)).Value!);
    }

    /// <summary>
    /// Makes a droplet with one snapshot of the given name and waits for the snapshot action to
    /// settle, so the snapshot is listed and later actions do not overlap it.
    /// </summary>
    private static async Task<(DigitalOceanPanel, PanelService)> WithSnapshotAsync(string name)
    {
        DigitalOceanPanel panel = await DigitalOceanPanel.SharedAsync();
        var service = await panel.CreateAsync();
        await panel.Provider.CreateSnapshotAsync(new(panel.Server, service, name), default);
        await panel.SettledAsync(service);
        return (panel, service);
    }

    /// <summary>
    /// Counts the rebuild actions in the droplet's action history, since a restore shows up there
    /// as a rebuild.
    /// </summary>
    private static async Task<int> RebuildsAsync(DigitalOceanPanel panel, PanelService service) =>
        (await panel.SendAsync(HttpMethod.Get, $"droplets/{service.ProvisioningRef}/actions"))["actions"]!.AsArray()
        .Count(action => action!["type"]!.GetValue<string>() == "rebuild");
}
