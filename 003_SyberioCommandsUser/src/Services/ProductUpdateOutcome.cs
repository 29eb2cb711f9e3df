namespace Syberio.Commands.User.Services;

/// <summary>
/// Immutable result of a product update.
/// Carries enough state for the caller to distinguish a successful update from a
/// cancellation, an already-current short-circuit, and an outright
/// install failure.
/// </summary>
public sealed class ProductUpdateOutcome
{
    public bool Success { get; private set; }
    public bool AlreadyCurrent { get; private set; }
    public string? Version { get; private set; }
    public bool NeedsRestart { get; private set; }
    /// <summary>
    /// A cancellation is also unsuccessful, so callers that check Success first see it as a
    /// failure.
    /// </summary>
    public bool IsCancelled { get; private set; }
    public string? Reason { get; private set; }
    public string? Code { get; private set; }

    /// <summary>
    /// The private constructor leaves the three factories as the only way to build an outcome,
    /// keeping Success, AlreadyCurrent and IsCancelled from contradicting each other.
    /// </summary>
    private ProductUpdateOutcome() { }

    /// <summary>Constructs a successful outcome (either a fresh update or an already-current short-circuit).</summary>
    public static ProductUpdateOutcome Updated(bool alreadyCurrent, string? version, bool needsRestart)
        => new() { Success = true, AlreadyCurrent = alreadyCurrent, Version = version, NeedsRestart = needsRestart };

    /// <summary>Constructs a failed outcome with the given reason and code.</summary>
    public static ProductUpdateOutcome Failed(string? reason, string? code)
        => new() { Reason = reason, Code = code };

    /// <summary>Constructs a cancellation outcome.</summary>
    public static ProductUpdateOutcome Cancelled(string? code)
        => new() { IsCancelled = true, Code = code };

    /// <summary>Returns a (success, reason, code) triple; reason and code are null on success.</summary>
    public (bool success, string? reason, string? code) ForBatch()
        => (Success, Success ? null : Reason, Success ? null : Code);
}
