using System;
using System.Linq;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>
/// Interprets the error envelope DigitalOcean uses for every failed request.
/// </summary>
/// <remarks>
/// DigitalOcean reports a failed call the same way for every resource: a non-success HTTP
/// status carrying <c>{"id": "&lt;token&gt;", "message": "&lt;text&gt;"}</c>. A failure is only
/// classified when both the status and the <c>id</c> token match.
/// </remarks>
internal static class DigitalOceanErrors
{
    /// <summary>
    /// The token DigitalOcean returns when the requested resource does not exist.
    /// </summary>
    public const string NotFoundId = "not_found";

    /// <summary>
    /// The token DigitalOcean returns when the token cannot be authenticated.
    /// </summary>
    public const string UnauthorizedId = "unauthorized";

    /// <summary>
    /// The token returned when the token lacks the required scope.
    /// </summary>
    public const string ForbiddenId = "forbidden";

    /// <summary>
    /// The token DigitalOcean returns when the request is well-formed but semantically invalid.
    /// </summary>
    public const string UnprocessableId = "unprocessable_entity";

    /// <summary>
    /// The longest <c>id</c> token the plugin keeps, in characters.
    /// </summary>
    public const int MaxIdLength = 64;

    /// <summary>
    /// Each status only classifies a failure together with its matching id token. A 404 whose id is
    /// missing or different gives null in Classify and is treated as a fault. A 422 is classified
    /// only when invalidInputIsFinal is set; otherwise it is a fault too.
    /// </summary>
    private const int NotFoundStatus = 404;
    private const int UnauthorizedStatus = 401;
    private const int ForbiddenStatus = 403;
    private const int UnprocessableStatus = 422;
    private const int RateLimitedStatus = 429;

    /// <summary>
    /// Any status from 500 upward counts as a server error, so 503 and 599 both land here. Statuses
    /// below 500 other than 429, such as a 404 without a usable id, fall through to InvalidAnswer.
    /// </summary>
    private const int ServerErrorStatus = 500;

    /// <summary>
    /// Classifies a failed response, or reports that the response should be treated as a fault.
    /// </summary>
    /// <param name="httpStatus">The HTTP status code of the response.</param>
    /// <param name="errorId">The <c>id</c> token from the body, when one was present and well-formed.</param>
    /// <param name="invalidInputIsFinal">
    /// <see langword="true"/> when the request being classified is the act of creating a resource, so a
    /// validation failure means the platform will never accept that request as it stands.
    /// </param>
    /// <returns>
    /// The outcome, or <see langword="null"/> when the response is not one of the documented failure
    /// vocabularies and must be treated as a contract fault.
    /// </returns>
    public static DigitalOceanFailure? Classify(
        int httpStatus,
        string? errorId,
        bool invalidInputIsFinal) => (httpStatus, errorId) switch
    {
        (NotFoundStatus, NotFoundId) => DigitalOceanFailure.NotFound,
        (UnauthorizedStatus, UnauthorizedId) => DigitalOceanFailure.AccessDenied,
        (ForbiddenStatus, ForbiddenId) => DigitalOceanFailure.AccessDenied,
        (UnprocessableStatus, UnprocessableId) when invalidInputIsFinal => DigitalOceanFailure.Rejected,
        _ => null
    };

    /// <summary>
    /// Classifies an HTTP status that carries no usable error vocabulary.
    /// </summary>
    /// <param name="httpStatus">The HTTP status code of the response.</param>
    /// <returns>The kind of failure the status represents.</returns>
    public static DigitalOceanApiFailureKind KindOf(int httpStatus) => httpStatus switch
    {
        RateLimitedStatus => DigitalOceanApiFailureKind.RateLimited,
        >= ServerErrorStatus => DigitalOceanApiFailureKind.ServerError,
        _ => DigitalOceanApiFailureKind.InvalidAnswer
    };

    /// <summary>
    /// Maps the structured failures onto the flat refusal the host consumes.
    /// </summary>
    /// <param name="failure">The classified failure.</param>
    /// <returns>The equivalent refusal, for every failure that is the caller's outcome rather than a fault.</returns>
    public static PanelRefusalReason ToRefusal(DigitalOceanFailure failure) => failure switch
    {
        DigitalOceanFailure.AccessDenied => PanelRefusalReason.AccessDenied,
        DigitalOceanFailure.Rejected => PanelRefusalReason.Rejected,
        DigitalOceanFailure.NotFound => throw new DigitalOceanApiException(
            DigitalOceanApiFailureKind.InvalidAnswer,
            "the platform answered that a resource does not exist where the plugin expected it"),
        _ => throw new ArgumentOutOfRangeException(nameof(failure), failure, "The failure is not defined.")
    };

    /// <summary>
    /// Maps the structured failures onto the flat refusal, letting the caller choose what a missing resource means.
    /// </summary>
    /// <param name="failure">The classified failure.</param>
    /// <param name="whenMissing">What the caller means when the answer is that the resource does not exist.</param>
    /// <returns>The equivalent refusal.</returns>
    public static PanelRefusalReason ToRefusal(
        DigitalOceanFailure failure,
        PanelRefusalReason whenMissing) => failure is DigitalOceanFailure.NotFound
        ? whenMissing
        : ToRefusal(failure);

    /// <summary>
    /// Keeps an <c>id</c> token only when it is short and consists solely of identifier characters.
    /// </summary>
    /// <param name="errorId">The token as the body carried it, or <see langword="null"/> when absent.</param>
    /// <returns>
    /// The token unchanged when it is safe to interpolate into a message, or <see langword="null"/> when it
    /// is absent, oversized, or carries anything a structured identifier would not.
    /// </returns>
    public static string? SafeId(string? errorId)
    {
        // The length cap is checked before the character scan, so an oversized token is dropped
        // without walking it. A 64-character token passes this check; a 65-character one returns
        // null.
        if (string.IsNullOrEmpty(errorId) || errorId.Length > MaxIdLength)
        {
            return null;
        }

        // A single disallowed character rejects the whole token rather than trimming it.
        // "Not_Found" or "not-found" returns null, while "not_found" is returned unchanged.
        return errorId.All(IsIdCharacter) ? errorId : null;
    }

    /// <summary>
    /// The ranges compare character codes, so only ASCII lowercase letters, digits and underscore
    /// qualify. Uppercase, accented letters, spaces and punctuation all fail.
    /// </summary>
    private static bool IsIdCharacter(char character) => character is >= 'a' and <= 'z'
                                                                  or >= '0' and <= '9'
                                                                  or '_';
}
