using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>The outcome of an answer that has nothing to hand back: success, or why there is no success.</summary>
/// <param name="Failure">Why nothing can be handed back, when there is no record at all.</param>
internal sealed record DigitalOceanResult(DigitalOceanFailure? Failure)
{
    /// <summary>The outcome of an answer that succeeded.</summary>
    ///
    /// <returns>A success with nothing to hand back, because there is nothing to hand back.</returns>
    internal static DigitalOceanResult Accept() =>
        new((DigitalOceanFailure?)null);

    /// <summary>The outcome of an answer that had nothing to say.</summary>
    ///
    /// <param name="failure">Why nothing can be handed back.</param>
    /// <returns>A failure that carries no record.</returns>
    internal static DigitalOceanResult Fail(DigitalOceanFailure failure) =>
        new(failure);
}

/// <summary>The outcome of an answer, by which that is either a record that answers a question, or why there is none.</summary>
/// <typeparam name="T">What a record of the answer to that question is.</typeparam>
internal sealed class DigitalOceanResult<T> where T : class
{
    /// <summary>The answer itself, when there is one to give.</summary>
    private readonly T? _value;

    /// <summary>Wraps what can be handed back, or why nothing can be.</summary>
    ///
    /// <param name="value">The answer, when there is one to give.</param>
    /// <param name="failure">Why nothing can be handed back, when there is none.</param>
    private DigitalOceanResult(T? value, DigitalOceanFailure? failure)
    {
        // The constructor is private, so Accept and Fail are the only ways in. Accept leaves
        // Failure null, and Fail leaves the value null. Callers check Failure before reading
        // Value, because Value throws InvalidOperationException whenever the stored value is null.
        _value = value;
        // A null Failure is what marks success. The value is not consulted for that.
        Failure = failure;
    }

    /// <summary>Why nothing can be handed back, when there is none.</summary>
    ///
    /// <returns>None exactly when there is a record to hand back.</returns>
    internal DigitalOceanFailure? Failure { get; }

    /// <summary>The record that was handed back, and only once this is known to be success.</summary>
    ///
    /// <returns>The record, present exactly when the answer succeeded.</returns>
    internal T Value =>
        _value ?? throw new InvalidOperationException("A refused answer has no value.");

    /// <summary>The outcome of an answer that succeeded.</summary>
    ///
    /// <param name="value">The record that was handed back.</param>
    /// <returns>A success wrapping it.</returns>
    internal static DigitalOceanResult<T> Accept(T value) =>
        new(value, null);

    /// <summary>The outcome of an answer that had nothing to say.</summary>
    ///
    /// <param name="failure">Why nothing can be handed back.</param>
    /// <returns>A failure that carries no record.</returns>
    internal static DigitalOceanResult<T> Fail(DigitalOceanFailure failure) =>
        new(null, failure);
}
