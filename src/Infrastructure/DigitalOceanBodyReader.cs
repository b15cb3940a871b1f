/*
 * Reads an HTTP response body as UTF-8 text and enforces a byte cap of maxBytes. When the cap is
 * exceeded it throws a TooLarge API exception carrying the operation and status. The declared
 * Content-Length is checked first, and the bytes actually received are counted as well, because
 * the header can be absent.
 */
using System.Text;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;

internal static class DigitalOceanBodyReader
{
    private const int ChunkBytes = 8192;

    public static async Task<string> ReadAsync(
        HttpResponseMessage response,
        string operation,
        int status,
        int maxBytes,
        CancellationToken ct
    )
    {
        if (response.Content.Headers.ContentLength is { } declared && declared > maxBytes)
        {
            throw TooLarge(operation, status);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var bytes = new MemoryStream();

        var chunk = new byte[ChunkBytes];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, ct);

            if (read == 0)
            {
                // GetBuffer avoids a copy, but its array can be longer than the data, so only
                // Length bytes are decoded.
                return Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
            }

            // The check runs before writing, so a body of exactly maxBytes passes. For example,
            // with maxBytes 10000, a second 8192-byte read makes 16384, which throws.
            if (bytes.Length + read > maxBytes)
            {
                throw TooLarge(operation, status);
            }

            bytes.Write(chunk, 0, read);
        }
    }

    private static DigitalOceanApiException TooLarge(string operation, int status)
    {
        return new DigitalOceanApiException(
            DigitalOceanApiFailureKind.TooLarge,
            operation,
            status,
            "the answer is larger than the plugin reads"
        );
    }
}
