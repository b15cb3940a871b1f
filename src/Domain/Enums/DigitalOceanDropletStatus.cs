namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

/// <summary>The lifecycle status a droplet reports.</summary>
internal enum DigitalOceanDropletStatus
{
    /// <summary>A status the plugin does not know.</summary>
    Unknown,

    /// <summary>Still being created.</summary>
    New,

    /// <summary>Running.</summary>
    Active,

    /// <summary>Powered off.</summary>
    Off,

    /// <summary>Held as an archive.</summary>
    Archive,
}
