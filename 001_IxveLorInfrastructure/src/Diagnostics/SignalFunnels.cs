namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// Scopes in which the logger's own route into the signal sink stays shut, so a line that has
/// already been reported as a signal is not reported a second time through the log.
/// </summary>
public static class SignalFunnels
{
    // Per async flow, so a scope opened on one request never silences another thread's logging.
    private static readonly AsyncLocal<int> s_loggerSuppression = new();

    /// <summary>Whether the current flow is inside a <see cref="SuppressLoggerFunnel"/> scope.</summary>
    internal static bool LoggerFunnelSuppressed => s_loggerSuppression.Value > 0;

    /// <summary>
    /// The logger funnel: an error or critical log line becomes a logged-error signal, unless the
    /// line is written inside a <see cref="SuppressLoggerFunnel"/> scope.
    /// </summary>
    internal static void FromLogger(string category, string message, Exception? exception, bool isFatal)
    {
        if (LoggerFunnelSuppressed)
        {
            return;
        }

        try
        {
            SignalSink.Current.Accept(new SignalDraft(SignalKinds.LoggedError, SignalSources.Logger)
            {
                Summary = category + ": " + message,
                Exception = exception,
                IsFatal = isFatal,
                CallSite = category,
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A log line never fails because its signal could not be taken.
        }
    }

    /// <summary>Shuts the logger funnel until the returned scope is disposed; scopes nest.</summary>
    public static IDisposable SuppressLoggerFunnel()
    {
        s_loggerSuppression.Value++;
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            s_loggerSuppression.Value--;
        }
    }
}
