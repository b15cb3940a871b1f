/*
 * Checks the round trip of DigitalOceanPendingAction through its store string, and the keys
 * DigitalOceanStoreKeys gives it, with no panel involved. A kept value is the action id, a colon
 * and 64 lowercase hex characters, which IsFor compares against a droplet name. An optional third
 * part marks the action unlisted or holds a time. TryParse must refuse any value in another shape.
 */
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>What the store keeps for a snapshot or restore under way, and under which key.</summary>
public sealed class PendingActionTests
{
    [Fact]
    public void A_kept_action_reads_back_for_its_droplet_only()
    {
        string value = DigitalOceanPendingAction.For(42, "web-1").ToStoreValue();

        Assert.True(DigitalOceanPendingAction.TryParse(value, out var read));
        Assert.Matches("^42:[0-9a-f]{64}$", value);
        // For gives an action with no Since time; only an intent carries one.
        Assert.Equal((42L, true, null), (read.ActionId, read.HasAction, read.Since));
        Assert.True(read.IsFor("web-1"));
        Assert.False(read.IsFor("web-2"));
        // AsUnlisted survives the round trip and shows up as :unlisted in the third part.
        Assert.True(DigitalOceanPendingAction.TryParse(read.AsUnlisted().ToStoreValue(), out var unlisted));
        Assert.True(unlisted.Unlisted);
        Assert.EndsWith(":unlisted", unlisted.ToStoreValue());
    }

    [Fact]
    public void An_intent_keeps_its_time_in_whole_seconds()
    {
        var at = new DateTimeOffset(2026, 12, 15, 3, 4, 5, 678, TimeSpan.FromHours(2));

        var intent = DigitalOceanPendingAction.Intent("web-1", at);

        Assert.True(DigitalOceanPendingAction.TryParse(intent.ToStoreValue(), out var read));
        // The 678 milliseconds are dropped, so the times compare in whole seconds; the two-hour
        // offset does not change the instant.
        Assert.Equal(at.ToUnixTimeSeconds(), read.Since!.Value.ToUnixTimeSeconds());
        Assert.Equal(read.Since, intent.Since);
        Assert.False(read.HasAction);
        Assert.True(read.IsFor("web-1"));
    }

    /// <summary>
    /// These are values no writer produces: a missing or empty part, a negative id, an extra part
    /// that is not a time, and times out of range.
    /// </summary>
    [Theory]
    [InlineData("42")]
    [InlineData("-3:abc")]
    [InlineData("42:")]
    [InlineData("42:abc:other")]
    [InlineData("0:abc")]
    [InlineData("0:abc:-5")]
    [InlineData("0:abc:253402300800")]
    public void A_value_the_plug_in_did_not_write_is_not_read(string value)
    {
        Assert.False(DigitalOceanPendingAction.TryParse(value, out _));
    }

    [Fact]
    public void Each_kind_and_service_has_its_own_key()
    {
        Assert.Equal("pending:snapshot:42", DigitalOceanStoreKeys.Pending(42, DigitalOceanPendingKind.Snapshot));
        Assert.Equal("pending:restore:42", DigitalOceanStoreKeys.Pending(42, DigitalOceanPendingKind.Restore));
    }
}
