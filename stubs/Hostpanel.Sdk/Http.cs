// Stand-in for the Hostpanel SDK: only the members the DigitalOcean plug-in calls, doing their work for real.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>A bounded HTTP exchange failed: no answer in time, an answer too large, or one from elsewhere.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The HTTP exchange failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Sends and reads within limits of time and size, the time measured on the clock it was built with.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    private const int ChunkBytes = 8192;

    public async Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage message, TimeSpan timeout, CancellationToken ct)
    {
        using var limit = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
        try
        {
            return await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (Exception exception) when (Fault(exception, limit, ct) is { } fault)
        {
            throw new PluginHttpException(fault, exception);
        }
    }

    /// <summary>The body's bytes, refused once they pass <paramref name="maxBytes"/>.</summary>
    public async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.TooLarge);
        }

        using var limit = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
            using var bytes = new MemoryStream();
            var chunk = new byte[ChunkBytes];
            int read;
            while ((read = await stream.ReadAsync(chunk, linked.Token)) > 0)
            {
                if (bytes.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }

                bytes.Write(chunk, 0, read);
            }

            return bytes.ToArray();
        }
        catch (Exception exception) when (Fault(exception, limit, ct) is { } fault)
        {
            throw new PluginHttpException(fault, exception);
        }
    }

    /// <summary>Refuses an answer whose final request left the scheme, host or port of <paramref name="baseAddress"/>, as a redirect would.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null
            || !string.Equals(final.Scheme, baseAddress.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(final.Host, baseAddress.Host, StringComparison.OrdinalIgnoreCase)
            || final.Port != baseAddress.Port)
        {
            throw new PluginHttpException(PluginHttpFault.InvalidAnswer);
        }
    }

    /// <summary>The fault an exception stands for; none for the caller's own cancellation, which passes on as it is.</summary>
    private static PluginHttpFault? Fault(Exception exception, CancellationTokenSource limit, CancellationToken ct) =>
        exception switch
        {
            OperationCanceledException when limit.IsCancellationRequested && !ct.IsCancellationRequested => PluginHttpFault.TimedOut,
            HttpRequestException or IOException => PluginHttpFault.Unreachable,
            _ => null,
        };
}
