namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// A sink that records nothing, for code that runs before one is wired.
///
/// It absorbs a report; it does not absorb a failure. Whatever was being reported still
/// propagates and is still handled by its caller.
/// </summary>
public sealed class NullSignalSink : ISignalSink
{
    private static readonly NullSignalSink s_instance = new();

    public static NullSignalSink Instance => s_instance;

    private NullSignalSink()
    {
    }

    /// <summary>
    /// Drafts are discarded here, so LastReportId stays null.
    /// </summary>
    public void Accept(SignalDraft draft)
    {
        // Intentionally empty.
    }

    public Guid? LastReportId => null;
}
