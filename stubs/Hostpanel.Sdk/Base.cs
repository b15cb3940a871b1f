// Stand-in for the Hostpanel SDK: only the members the DigitalOcean plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a provisioning plug-in: its id, its settings and its logger.</summary>
public abstract class ProvisioningProviderBase
{
    private readonly string _pluginId;
    private readonly IConfiguration _configuration;

    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _pluginId = pluginId;
        _configuration = configuration;
        Logger = logger;
    }

    /// <summary>The logger the panel gave the plug-in.</summary>
    protected ILogger Logger { get; }

    /// <summary>The plug-in's setting of that name, kept in the configuration section named after the plug-in.</summary>
    protected string? GetConfig(string key) => _configuration[_pluginId + ":" + key];
}
