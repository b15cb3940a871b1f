using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;

/// <summary>An answer or failure of the DigitalOcean API that is not the outcome of the request, so it can be refused with a cause the end customer can read.</summary>
internal sealed class DigitalOceanApiException : Exception
{
    public DigitalOceanApiException(DigitalOceanApiFailureKind kind, string problem)
        : base($"DigitalOcean: {problem}.") =>
        Kind = kind;

    /// <summary>
    /// The message ends with its own period, so the problem text is given without one.
    /// </summary>
    public DigitalOceanApiException(DigitalOceanApiFailureKind kind, string operation, string problem)
        : base($"DigitalOcean {operation}: {problem}.") =>
        Kind = kind;

    /// <summary>
    /// Only this constructor sets HttpStatus, so it stays null for failures raised through the
    /// others, for example "DigitalOcean create failed with HTTP 422: ...".
    /// </summary>
    public DigitalOceanApiException(DigitalOceanApiFailureKind kind, string operation, int httpStatus, string problem)
        : base($"DigitalOcean {operation} failed with HTTP {httpStatus}: {problem}.")
    {
        Kind = kind;
        HttpStatus = httpStatus;
    }

    /// <summary>The class of the failure, which is what a caller decides what to do on.</summary>
    public DigitalOceanApiFailureKind Kind { get; }

    /// <summary>The answer code when DigitalOcean gave one for the failure.</summary>
    public int? HttpStatus { get; }
}
