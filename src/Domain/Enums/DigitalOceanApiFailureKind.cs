namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

/// <summary>The class of a failure that is not the outcome of the request, which is what a caller decides what to do on.</summary>
internal enum DigitalOceanApiFailureKind
{
    /// <summary>An answer arrived that is not one the plugin can read.</summary>
    InvalidAnswer,

    /// <summary>The platform asked the plugin to slow down.</summary>
    RateLimited,

    /// <summary>The platform failed on its own side.</summary>
    ServerError,

    /// <summary>The answer is larger than the plugin reads.</summary>
    TooLarge,

    /// <summary>The platform did not answer in time.</summary>
    TimedOut,

    /// <summary>The platform could not be reached.</summary>
    Unreachable,

    /// <summary>An action did not end within its wait.</summary>
    ActionTimedOut,

    /// <summary>An action ended in failure.</summary>
    ActionFailed,

    /// <summary>The droplet is changing state, so no further action is put on top of it.</summary>
    Busy,
}
