using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;
using PluginHttpFault = Hostpanel.Sdk.Plugins.Enums.PluginHttpFault;
using SdkHttp = Hostpanel.Sdk.Plugins.Http.PluginHttp;
using SdkHttpException = Hostpanel.Sdk.Plugins.Http.PluginHttpException;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;

/// <summary>
/// Sends requests to DigitalOcean through the <see cref="HttpClient"/> it is given.
/// <see cref="SdkHttp"/> bounds the transport (time, answer size, final host);
/// this class writes the JSON bodies, reads the answers and sorts refusals into
/// recognised failures or <see cref="DigitalOceanApiException"/>.
/// </summary>
internal sealed class DigitalOceanSender
{
    /// <summary>
    /// Media type sent in the Accept header and, through JsonContent, on request bodies.
    /// </summary>
    private const string JsonMediaType = "application/json";
    /// <summary>
    /// The only success a call without a body accepts; a 200 carrying a body is refused.
    /// </summary>
    private const int NoContentStatus = 204;

    /// <summary>
    /// One shared options instance, so System.Text.Json builds its type metadata once; bodies,
    /// answers and error bodies all use these default settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();

    private readonly HttpClient _client;
    private readonly SdkHttp _http;
    private readonly DigitalOceanEndpoint _endpoint;
    private readonly DigitalOceanRequestLimits _limits;
    private readonly ILogger _logger;

    public DigitalOceanSender(
        HttpClient http,
        DigitalOceanEndpoint endpoint,
        DigitalOceanRequestLimits limits,
        TimeProvider time,
        ILogger logger)
    {
        _client = http;
        // Limits on time are measured against the supplied TimeProvider.
        _http = new SdkHttp(time);
        _endpoint = endpoint;
        _limits = limits;
        _logger = logger;
    }

    /// <summary>
    /// Sends the request and reads the JSON body as <typeparamref name="TWire"/>.
    /// An answer that arrives but cannot be read is thrown as an invalid answer.
    /// </summary>
    public async Task<DigitalOceanResult<TWire>> SendAsync<TWire>(DigitalOceanCall call, CancellationToken ct)
        where TWire : class
    {
        // Any 2xx body is read here. Text "null" gives the "empty" failure below, and empty text
        // gives the "not the expected JSON" one.
        var answer = await ExchangeAsync(call, readBody: true, ct);

        return answer.Failure is { } failure
            ? DigitalOceanResult<TWire>.Fail(failure)
            : DigitalOceanResult<TWire>.Accept(Read<TWire>(call, answer));
    }

    /// <summary>
    /// Sends the request and looks only at the status, for answers without a body (for example
    /// DELETE 204). See <see cref="SendAsync{TWire}"/> for how failures are classified.
    /// </summary>
    public async Task<DigitalOceanResult> SendEmptyAsync(DigitalOceanCall call, CancellationToken ct)
    {
        var answer = await ExchangeAsync(call, readBody: false, ct);

        return answer.Failure is { } failure
            ? DigitalOceanResult.Fail(failure)
            : DigitalOceanResult.Accept();
    }

    /// <summary>
    /// Reads the answer's text as <typeparamref name="TWire"/>; an empty or
    /// malformed body is a <see cref="DigitalOceanApiFailureKind.InvalidAnswer"/>.
    /// </summary>
    private static TWire Read<TWire>(DigitalOceanCall call, DigitalOceanAnswer answer)
        where TWire : class
    {
        try
        {
            // Only JsonException is caught. Other exceptions, such as NotSupportedException for a
            // type the serializer cannot handle, pass through unchanged.
            return JsonSerializer.Deserialize<TWire>(answer.Text, Json)
                ?? throw new DigitalOceanApiException(
                    DigitalOceanApiFailureKind.InvalidAnswer,
                    call.Operation,
                    answer.Status,
                    "the answer is empty");
        }
        catch (JsonException)
        {
            throw new DigitalOceanApiException(
                DigitalOceanApiFailureKind.InvalidAnswer,
                call.Operation,
                answer.Status,
                "the answer is not the expected JSON");
        }
    }

    /// <summary>
    /// Reads the error id from a refusal's body; <c>null</c> when the body is
    /// not the expected error JSON.
    /// </summary>
    private static string? ReadErrorId(string text)
    {
        try
        {
            // A body of "null" gives a null id, the same as an unreadable body.
            return JsonSerializer.Deserialize<DigitalOceanErrorWire>(text, Json)?.Id;
        }
        catch (JsonException)
        {
            // Empty or non-JSON refusal bodies end here, so classification goes by status alone.
            return null;
        }
    }

    /// <summary>
    /// Sends <paramref name="call"/> and returns the classified answer. Transport
    /// faults, answers from another host and unrecognised refusals come back as
    /// <see cref="DigitalOceanApiException"/>.
    /// </summary>
    private async Task<DigitalOceanAnswer> ExchangeAsync(DigitalOceanCall call, bool readBody, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(call.Method, _endpoint.Resolve(call.Path, call.Query));
        // The header is set on each message, so the HttpClient passed in needs no credential of
        // its own.
        message.Headers.Authorization = _endpoint.Authorization();
        message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(JsonMediaType));

        if (call.Body is { } body)
        {
            // The runtime type is passed, so the body's own properties are written whatever type
            // Body is declared as.
            message.Content = JsonContent.Create(body, body.GetType(), options: Json);
        }

        HttpResponseMessage response;
        try
        {
            // Only SdkHttpException is translated; any other exception leaves this method
            // unchanged.
            response = await _http.SendAsync(_client, message, _limits.Timeout, ct);
        }
        catch (SdkHttpException exception)
        {
            // No answer arrived, so there is no status to report.
            throw Translate(call, status: null, exception);
        }

        // The response is disposed on every path, including when classification throws.
        using (response)
        {
            // The status is taken before the host check, so a refusal from another host still
            // reports it.
            var status = (int)response.StatusCode;

            try
            {
                // An answer from a host other than the endpoint is not accepted.
                SdkHttp.EnsureFinalHost(response, _endpoint.BaseAddress);

                // Classification runs only after the host check passes, so no body from another
                // host is read.
                return await ClassifyAsync(call, response, status, readBody, ct);
            }
            catch (SdkHttpException exception)
            {
                // Size or time limits hit while reading the body also land here, with the status
                // already known.
                throw Translate(call, status, exception);
            }
        }
    }

    /// <summary>
    /// Classifies <paramref name="response"/>: a success is read by
    /// <see cref="ReadSuccessAsync"/>; a recognised refusal is returned as a
    /// failure; any other refusal is thrown as <see cref="DigitalOceanApiException"/>.
    /// </summary>
    private async Task<DigitalOceanAnswer> ClassifyAsync(
        DigitalOceanCall call,
        HttpResponseMessage response,
        int status,
        bool readBody,
        CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return await ReadSuccessAsync(call, response, status, readBody, ct);
        }

        // The body is not logged: it may carry credentials or personal data.
        var text = await ReadTextAsync(response, ct);
        // May be null; DigitalOceanErrors.Classify and SafeId must accept that.
        var id = ReadErrorId(text);

        // Whether an invalid-input refusal is final is decided per call. Recognised refusals are
        // returned rather than thrown, and only the operation and status are logged.
        if (DigitalOceanErrors.Classify(status, id, call.InvalidInputIsFinal) is { } recognised)
        {
            _logger.LogWarning(
                "DigitalOcean {Operation} was refused (HTTP {Status}).",
                call.Operation,
                status);

            // The refusal body is not kept in the answer.
            return new DigitalOceanAnswer(status, string.Empty, recognised);
        }

        // Only the filtered id may appear in the exception message; with none, the text stays
        // generic.
        var safe = DigitalOceanErrors.SafeId(id);
        throw new DigitalOceanApiException(
            DigitalOceanErrors.KindOf(status),
            call.Operation,
            status,
            safe is null ? "unexpected answer" : $"unexpected answer ({safe})");
    }

    /// <summary>
    /// Reads a success: its body when the call expects one, otherwise only a
    /// 204 No Content is accepted.
    /// </summary>
    private async Task<DigitalOceanAnswer> ReadSuccessAsync(
        DigitalOceanCall call,
        HttpResponseMessage response,
        int status,
        bool readBody,
        CancellationToken ct)
    {
        if (readBody)
        {
            var text = await ReadTextAsync(response, ct);
            return new DigitalOceanAnswer(status, text, Failure: null);
        }

        // The body of a non-204 success is never read here.
        if (status != NoContentStatus)
        {
            throw new DigitalOceanApiException(
                DigitalOceanApiFailureKind.InvalidAnswer,
                call.Operation,
                status,
                "the answer is not the empty one the call expects");
        }

        return new DigitalOceanAnswer(status, string.Empty, Failure: null);
    }

    /// <summary>
    /// Reads the answer's body as UTF-8 text within the configured size and time limits.
    /// </summary>
    private async Task<string> ReadTextAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The same Timeout that bounds sending also bounds this read.
        var bytes = await _http.ReadBoundedAsync(response, _limits.MaxResponseBytes, _limits.Timeout, ct);

        // Invalid UTF-8 bytes become U+FFFD rather than throwing, so a garbled body fails later as
        // unreadable JSON.
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Maps a transport fault to the matching <see cref="DigitalOceanApiException"/>.
    /// </summary>
    private DigitalOceanApiException Translate(
        DigitalOceanCall call,
        int? status,
        SdkHttpException exception) =>
        exception.Fault switch
        {
            PluginHttpFault.TooLarge => Refuse(DigitalOceanApiFailureKind.TooLarge, call, status,
                "the answer is larger than the plugin reads"),
            PluginHttpFault.InvalidAnswer => Refuse(DigitalOceanApiFailureKind.InvalidAnswer, call, status,
                "the answer came from another address"),
            PluginHttpFault.TimedOut => new DigitalOceanApiException(
                DigitalOceanApiFailureKind.TimedOut, call.Operation, "the platform did not answer in time"),
            PluginHttpFault.Unreachable => Unreachable(call, exception),
            _ => throw new InvalidOperationException("Unknown HTTP fault."),
        };

    private DigitalOceanApiException Unreachable(DigitalOceanCall call, SdkHttpException exception)
    {
        // Only the fault name is logged, not the exception's message.
        _logger.LogWarning(
            "DigitalOcean {Operation} could not reach the platform ({Reason}).",
            call.Operation,
            exception.Fault);

        return new DigitalOceanApiException(
            DigitalOceanApiFailureKind.Unreachable,
            call.Operation,
            "the platform could not be reached");
    }

    /// <summary>
    /// Builds the refusal, with the HTTP status when an answer arrived.
    /// </summary>
    private static DigitalOceanApiException Refuse(
        DigitalOceanApiFailureKind kind,
        DigitalOceanCall call,
        int? status,
        string problem) =>
        status is { } answered
            ? new DigitalOceanApiException(kind, call.Operation, answered, problem)
            : new DigitalOceanApiException(kind, call.Operation, problem);
}
