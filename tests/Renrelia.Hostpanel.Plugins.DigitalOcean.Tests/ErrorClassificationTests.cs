/*
 * Tests DigitalOceanErrors without any network: Classify decides which error answers of the
 * platform are answers, KindOf gives the failure kind of other statuses, ToRefusal turns failures
 * into panel reasons, and SafeId decides whether an error id may be passed on.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>Which refusals of the platform are answers, and the panel reasons they become.</summary>
public sealed class ErrorClassificationTests
{
    /// <summary>
    /// A failure comes back only when the status and the error id match: 401 with "forbidden" gives
    /// null, as does a 404 without an id. A 422 counts as Rejected only when the job treats invalid
    /// input as final, and a null result means the response is not an answer.
    /// </summary>
    [Theory]
    [InlineData(404, "not_found", false, DigitalOceanFailure.NotFound)]
    [InlineData(401, "unauthorized", false, DigitalOceanFailure.AccessDenied)]
    [InlineData(403, "forbidden", false, DigitalOceanFailure.AccessDenied)]
    [InlineData(422, "unprocessable_entity", true, DigitalOceanFailure.Rejected)]
    [InlineData(422, "unprocessable_entity", false, null)]
    [InlineData(404, null, false, null)]
    [InlineData(401, "forbidden", false, null)]
    [InlineData(500, "server_error", true, null)]
    public void Only_a_known_status_with_its_own_id_is_an_answer(int status, string? id, bool invalidInputIsFinal, object? failure)
    {
        // Both sides are compared as object?, because the expected failure comes in as an object
        // that may be null.
        Assert.Equal(failure, (object?)DigitalOceanErrors.Classify(status, id, invalidInputIsFinal));
    }

    [Theory]
    [InlineData(429, DigitalOceanApiFailureKind.RateLimited)]
    [InlineData(500, DigitalOceanApiFailureKind.ServerError)]
    [InlineData(400, DigitalOceanApiFailureKind.InvalidAnswer)]
    public void Other_statuses_fail_by_kind(int status, object kind)
    {
        Assert.Equal(kind, (object)DigitalOceanErrors.KindOf(status));
    }

    [Fact]
    public void Failures_become_panel_reasons_and_a_missing_resource_only_where_the_job_expects_one()
    {
        // AccessDenied and Rejected map straight across. NotFound becomes the reason the job
        // passes in, and that reason does not change how Rejected maps.
        Assert.Equal(PanelRefusalReason.AccessDenied, DigitalOceanErrors.ToRefusal(DigitalOceanFailure.AccessDenied));
        Assert.Equal(PanelRefusalReason.Rejected, DigitalOceanErrors.ToRefusal(DigitalOceanFailure.Rejected));
        Assert.Equal(PanelRefusalReason.PackageNotFound,
            DigitalOceanErrors.ToRefusal(DigitalOceanFailure.NotFound, PanelRefusalReason.PackageNotFound));
        Assert.Equal(PanelRefusalReason.Rejected,
            DigitalOceanErrors.ToRefusal(DigitalOceanFailure.Rejected, PanelRefusalReason.PackageNotFound));
        // NotFound with no reason from the job throws an InvalidAnswer failure instead of a
        // refusal.
        Assert.Equal(DigitalOceanApiFailureKind.InvalidAnswer,
            Assert.Throws<DigitalOceanApiException>(() => DigitalOceanErrors.ToRefusal(DigitalOceanFailure.NotFound)).Kind);
    }

    [Fact]
    public void Only_a_plain_error_id_may_be_told()
    {
        // An id of up to 64 characters like "not_found" is passed on, while capital letters, a
        // hyphen, an empty or null id and 65 characters all give null.
        Assert.Equal("not_found", DigitalOceanErrors.SafeId("not_found"));
        Assert.Equal(new string('a', 64), DigitalOceanErrors.SafeId(new string('a', 64)));
        Assert.All(new[] { "Not_Found", "not-found", "", null, new string('a', 65) }, id => Assert.Null(DigitalOceanErrors.SafeId(id)));
    }
}
