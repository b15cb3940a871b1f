// Stand-in of the panel (the host that loads the plug-in): its transport and its store, for the example and the tests.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;

namespace Hostpanel.Host;

/// <summary>
/// Connects every request to the DigitalOcean API stand-in on 127.0.0.1 at the given port. The
/// addresses stay as the plug-in writes them, so the host name is still checked against the
/// stand-in's certificate; only the missing chain to a trusted root, which a self-signed
/// certificate cannot have, is let through.
/// </summary>
public sealed class LoopbackPanelTransport(int port) : IPanelTransport
{
    public HttpClient CreateClient() => new(new SocketsHttpHandler
    {
        ConnectCallback = async (_, ct) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), ct);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, _, _, errors) =>
                (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None,
        },
    });
}

/// <summary>The plug-in's store, kept as one JSON object in a file so that it lasts from one run to the next.</summary>
public sealed class JsonFilePluginStore(string path) : IPluginStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<string?> GetAsync(string key, CancellationToken ct) =>
        (await ReadAsync(ct)).GetValueOrDefault(key);

    public Task SetAsync(string key, string value, CancellationToken ct) => ChangeAsync(values => values[key] = value, ct);

    public Task RemoveAsync(string key, CancellationToken ct) => ChangeAsync(values => values.Remove(key), ct);

    private async Task ChangeAsync(Action<Dictionary<string, string>> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            Dictionary<string, string> values = await LoadAsync(ct);
            change(values);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(values), ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return await LoadAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<string, string>> LoadAsync(CancellationToken ct) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(path, ct)) ?? []
            : [];
}
