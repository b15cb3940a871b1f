namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

/// <summary>How far an action DigitalOcean runs on a droplet has come.</summary>
internal enum DigitalOceanActionState
{
    /// <summary>A state the plugin does not know.</summary>
    Unknown,

    /// <summary>Still running.</summary>
    InProgress,

    /// <summary>Finished successfully.</summary>
    Completed,

    /// <summary>Failed.</summary>
    Errored,
}
