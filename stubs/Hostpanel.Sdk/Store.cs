// Stand-in for the Hostpanel SDK: only the members the DigitalOcean plug-in calls.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The panel's key-value store, scoped to one plug-in.</summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}
