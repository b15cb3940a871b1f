namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

/// <summary>A refusal DigitalOcean answered in its documented vocabulary, which is the caller's outcome rather than a fault.</summary>
internal enum DigitalOceanFailure
{
    /// <summary>The resource asked for does not exist.</summary>
    NotFound,

    /// <summary>The token was not accepted or lacks the scope the request needs.</summary>
    AccessDenied,

    /// <summary>The platform will never accept the request as it stands.</summary>
    Rejected,
}
