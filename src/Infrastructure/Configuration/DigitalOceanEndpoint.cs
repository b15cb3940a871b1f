namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;

using System.Net.Http.Headers;

/// <summary>
/// A validated connection target for the DigitalOcean API, built per request from the
/// service server. The bearer token stays inside
/// and is never exposed.
/// </summary>
internal sealed class DigitalOceanEndpoint
{
    private const string BearerScheme = "Bearer";
    private const string ArgumentSeparator = "&";
    private const string ValueSeparator = "=";

    private static readonly Uri ApiAddress = new UriBuilder(Uri.UriSchemeHttps, "api.digitalocean.com", 443).Uri;

    private readonly string _token;

    private DigitalOceanEndpoint(string token) => _token = token;

    /// <summary>
    /// Gets the API origin the endpoint addresses.
    /// </summary>
    public Uri BaseAddress => ApiAddress;

    /// <summary>
    /// Builds and validates an endpoint from the connection details of a service. The token is
    /// required and the API always requires TLS, so a plain or unauthenticated connection is
    /// refused.
    /// </summary>
    /// <param name="server">The connection details of the service server.</param>
    /// <returns>The endpoint, or <see langword="null"/> when it cannot be used safely.</returns>
    public static DigitalOceanEndpoint? TryCreate(
        global::Hostpanel.Sdk.Plugins.Provisioning.PanelServerConnection server)
    {
        // Plain HTTP is refused so the token never travels unencrypted. A token that is blank or
        // holds any whitespace or control character is refused too, so it is never sent as a
        // malformed Authorization header.
        if (!server.UseSsl || string.IsNullOrWhiteSpace(server.ApiToken) || HasBlankOrControl(server.ApiToken))
        {
            return null;
        }

        // Only the fixed API host is accepted, compared case-insensitively. A misconfigured
        // hostname is rejected instead of being silently replaced by the real origin.
        if (!string.Equals(server.Hostname, "api.digitalocean.com", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A missing port counts as 443, and any other port is refused.
        if ((server.Port ?? 443) != 443)
        {
            return null;
        }

        return new DigitalOceanEndpoint(server.ApiToken);
    }

    /// <summary>
    /// Builds a fully qualified uri for the specified API path and query.
    /// </summary>
    /// <param name="path">The API path relative to the version root.</param>
    /// <param name="query">The query parameters to encode.</param>
    /// <returns>The resolved uri.</returns>
    public Uri Resolve(string path, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Each key and value is percent-encoded on its own, so "a&b" becomes "a%26b" and cannot
        // split or add a parameter. An empty query gives an empty string.
        var argument = string.Join(
            ArgumentSeparator,
            query.Select(pair =>
                Uri.EscapeDataString(pair.Key) +
                ValueSeparator +
                Uri.EscapeDataString(pair.Value)));

        var builder = new UriBuilder(BaseAddress) { Path = "/" + DigitalOceanPaths.Version + "/" + path, Query = argument };
        return builder.Uri;
    }

    /// <summary>
    /// Builds the bearer authorization header. The token is never logged or exposed.
    /// </summary>
    /// <returns>The authorization header value.</returns>
    public AuthenticationHeaderValue Authorization() => new(BearerScheme, _token);

    /// <summary>
    /// Gets a safe description that hides the token.
    /// </summary>
    /// <returns>The description.</returns>
    public override string ToString() => $"DigitalOceanEndpoint {{ BaseAddress = {BaseAddress}, Token = *** }}";

    private static bool HasBlankOrControl(string token) =>
        token.Any(character => char.IsWhiteSpace(character) || char.IsControl(character));
}
