using IxveLor.Diagnostics;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Diagnostics;

public static class FailureFunnel
{
    /// <summary>
    /// Holds only the most recent task; an earlier write still running is not tracked once a newer
    /// Record replaces it.
    /// </summary>
    private static Task? lastBackgroundWrite;

    /// <summary>
    /// Classifies an exception; a genuine failure is reported synchronously as a logged-error
    /// signal, and the outcome is then logged in the background. Never throws: a fault inside
    /// the funnel yields <see cref="Outcome.Unknown"/>.
    /// </summary>
    public static FailureFunnel.Outcome Record(
        Exception exception,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "",
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        string? route = null)
    {
        try
        {
            // A null exception is answered rather than thrown, because Classify would throw on
            // null and Record promises never to throw.
            if (exception == null)
            {
                return FailureFunnel.Outcome.Unknown;
            }

            var callSite = FailureFunnel.CallSiteOf(file, member);
            var outcome = Classify(exception);
            // Only a genuine failure becomes telemetry; network and cancellation outcomes are
            // logged as warnings and nothing more.
            if (outcome == FailureFunnel.Outcome.Failure)
            {
                // Payload stays aggregate: the call site and the exception's type name only.
                SignalSink.Current.Accept(new SignalDraft(SignalKinds.LoggedError, IxveLor.Diagnostics.SignalSources.Client)
                {
                    Summary = callSite + " · " + exception.GetType().Name,
                    Exception = exception,
                    CallSite = callSite,
                    Method = FailureFunnel.MethodOf(route),
                    Route = route,
                });
            }

            // Logging comes after the signal, so the signal has already been sent when the
            // background write starts.
            FailureFunnel.LogOutcome(outcome, callSite, exception);
            return outcome;
        }
        catch
        {
            // The funnel must never become the failure it is recording.
            return FailureFunnel.Outcome.Unknown;
        }
    }

    /// <summary>
    /// The route's leading token, uppercased — <c>get /path</c> → <c>"GET"</c>. Returns
    /// <c>null</c> when the route is blank or carries no leading token before a space.
    /// </summary>
    private static string? MethodOf(string? route)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return null;
        }

        var trimmed = route.Trim();
        var space = trimmed.IndexOf(' ');
        // A space at index 0 cannot occur after Trim, so "> 0" only rejects a route with no space;
        // for example "get /a" gives "GET", and "health" gives null.
        return space > 0 ? trimmed[..space].ToUpperInvariant() : null;
    }

    /// <summary>
    /// The call-site identity: the source file's name without extension (a known suffix
    /// stripped) joined with the member name.
    /// </summary>
    internal static string CallSiteOf(string file, string member)
    {
        var typeName = string.IsNullOrEmpty(file) ? CoreResources.StatusCurrent : Path.GetFileNameWithoutExtension(file);
        if (typeName.EndsWith(Strings.IxveLor_Infrastructure_Diagnostics_FailureFunnel_000, StringComparison.OrdinalIgnoreCase))
        {
            // Removes exactly five characters, so this assumes the matched suffix is five
            // characters long; a suffix of another length would cut the name wrongly.
            typeName = typeName.Substring(0, typeName.Length - 5);
        }

        return typeName + Strings.IxveLor_Infrastructure_Diagnostics_FailureFunnel_001 + (string.IsNullOrEmpty(member) ? CoreResources.StatusCurrent : member);
    }

    /// <summary>
    /// Sorts an exception into the two archetypes. An <see cref="System.Net.Http.HttpRequestException"/>
    /// carrying a status code reached the server and is a <see cref="Outcome.Failure"/>; a
    /// cancellation or a transport fault (anywhere in the inner-exception chain, or inside an
    /// <see cref="AggregateException"/>) is <see cref="Outcome.NetworkOrCancel"/>; anything else
    /// is a <see cref="Outcome.Failure"/>.
    /// </summary>
    public static FailureFunnel.Outcome Classify(Exception exception)
    {
        System.ArgumentNullException.ThrowIfNull(exception);

        // Walks outward to inward; the first match decides, so an outer cancellation wins over an
        // inner status-coded HTTP fault.
        for (var current = exception; current != null; current = current.InnerException)
        {
            // This check must stay ahead of the broader HttpRequestException test below, or a
            // server response would be counted as a network fault.
            if (current is System.Net.Http.HttpRequestException { StatusCode: not null })
            {
                return FailureFunnel.Outcome.Failure;
            }

            if (current is OperationCanceledException
                or System.Net.Http.HttpRequestException
                or System.Net.Sockets.SocketException
                or System.Net.WebException)
            {
                return FailureFunnel.Outcome.NetworkOrCancel;
            }

            if (current is AggregateException aggregate)
            {
                // Flatten unwraps nested aggregates; one network or cancellation inner exception
                // makes the whole aggregate NetworkOrCancel, even alongside real failures.
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    if (FailureFunnel.Classify(inner) == FailureFunnel.Outcome.NetworkOrCancel)
                    {
                        return FailureFunnel.Outcome.NetworkOrCancel;
                    }
                }
            }
        }

        // An empty chain match, including an aggregate whose inner exceptions are all failures,
        // falls through to Failure.
        return FailureFunnel.Outcome.Failure;
    }

    /// <summary>The most recent background log write started by <see cref="Record"/>.</summary>
    public static Task? LastBackgroundWrite
    {
        get { return FailureFunnel.lastBackgroundWrite; }
        private set { FailureFunnel.lastBackgroundWrite = value; }
    }

    /// <summary>Logs the classified outcome on a background task, with the logger funnel
    /// suppressed so the log line does not loop back into the signal path.</summary>
    private static void LogOutcome(FailureFunnel.Outcome outcome, string callSite, Exception exception)
    {
        // Task.Run keeps file logging off the caller's thread, so Record returns after the
        // synchronous signal alone.
        FailureFunnel.LastBackgroundWrite = Task.Run(() =>
        {
            try
            {
                // Without this scope, logger.Error could be funnelled back into a signal and
                // report the same failure twice or loop.
                using (SignalFunnels.SuppressLoggerFunnel())
                {
                    var logger = LoggerFactory.Default.CreateLogger(Strings.IxveLor_Infrastructure_Diagnostics_FailureFunnel_002);
                    if (outcome == FailureFunnel.Outcome.Failure)
                    {
                        logger.Error(callSite + Strings.IxveLor_Infrastructure_Diagnostics_FailureFunnel_003, exception);
                    }
                    else
                    {
                        // A warning is written for NetworkOrCancel and for any other non-Failure
                        // outcome, with the type name and message but no stack.
                        logger.Warning(callSite + Strings.IxveLor_Infrastructure_Diagnostics_FailureFunnel_004 + exception.GetType().Name + " · " + exception.Message, null);
                    }
                }
            }
            catch
            {
                // Logging the outcome must never raise a fault of its own.
            }
        });
    }

    /// <summary>
    /// Unknown is zero, so a default value means the outcome was not classified.
    /// </summary>
    public enum Outcome
    {
        Unknown = 0,
        NetworkOrCancel = 1,
        Failure = 2,
    }
}
