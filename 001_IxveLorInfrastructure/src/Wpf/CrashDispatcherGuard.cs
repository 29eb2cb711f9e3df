/*
 * Handles WPF dispatcher exceptions so the application keeps running. Each exception is marked
 * handled and passed to CrashRepeatGate, which decides whether it is logged and whether a fast
 * repeat suggests a window's layout keeps throwing. Non-main windows that stay visible with an
 * invalid measure across two such repeats are closed. The first exception of a series schedules a
 * crash dialog on a timer; the dialog appears only once exceptions have been quiet for a second
 * and no layout is broken, so that creating it does not hit the same failure.
 */
using System.Windows;
using System.Windows.Threading;

namespace IxveLor.Infrastructure.Wpf;

public sealed class CrashDispatcherGuard
{
    private readonly Action<string, Exception> _report;
    private readonly Action<string> _note;
    private readonly Action<Window?> _showDialog;
    private readonly Func<IEnumerable<Window>> _windows;
    private readonly Func<Window?> _mainWindow;
    private readonly Func<DateTime> _utcNow;

    private readonly CrashRepeatGate _repeats = new();
    /// <summary>
    /// _dialogPending spans the wait between scheduling and the attempt that settles it, and
    /// _dialogShowing spans the synchronous dialog call. Together they keep more than one dialog
    /// cycle from starting.
    /// </summary>
    private bool _dialogPending;
    private bool _dialogShowing;
    private int _handlerDepth;
    private readonly HashSet<Window> _suspected = new();
    private readonly HashSet<Window> _closeAttempted = new();
    /// <summary>
    /// Records when each window was first enumerated. This gives a new window one second before its
    /// pending layout counts as broken.
    /// </summary>
    private readonly Dictionary<Window, DateTime> _firstSeenUtc = new();
    private DateTime _lastExceptionUtc;

    private const int MaxDialogAttempts = 8;

    public CrashDispatcherGuard(
        Action<string, Exception> report,
        Action<string> note,
        Action<Window?> showDialog,
        Func<IEnumerable<Window>> windows,
        Func<Window?> mainWindow,
        Func<DateTime>? utcNow = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(note);
        ArgumentNullException.ThrowIfNull(showDialog);
        ArgumentNullException.ThrowIfNull(windows);
        ArgumentNullException.ThrowIfNull(mainWindow);
        _report = report;
        _note = note;
        _showDialog = showDialog;
        _windows = windows;
        _mainWindow = mainWindow;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Setting Handled stops the dispatcher from ending the application on this exception.
        e.Handled = true;
        // The time is stamped before the reentrancy check. An exception skipped below still pushes
        // back the dialog's quiet check.
        _lastExceptionUtc = _utcNow();
        // An exception that arrives while Handle is still running is not processed a second time.
        if (_handlerDepth > 0)
            return;

        _handlerDepth++;
        try
        {
            Handle(e.Dispatcher, e.Exception);
        }
        finally
        {
            _handlerDepth--;
        }
    }

    private void Handle(Dispatcher dispatcher, Exception exception)
    {
        var now = _utcNow();
        var decision = _repeats.Register(exception, now);
        if (decision.WriteRecord)
        {
            var name = decision.RepeatCount > 1
                ? $"Dispatcher.UnhandledException (повтор №{decision.RepeatCount})"
                : "Dispatcher.UnhandledException";
            // The number of records the gate dropped for rate is added to the next record that is
            // written, so the gap in the log is visible.
            if (decision.SuppressedByRateBefore > 0)
                name += $" (перед этим подавлено пределом частоты: {decision.SuppressedByRateBefore})";
            _report(name, exception);
        }

        if (decision.LoopSuspected)
            CloseWindowsWithBrokenLayout(now);

        if (decision.FirstOfSeries && !_dialogPending && !_dialogShowing)
        {
            _dialogPending = true;
            ScheduleDialogAttempt(dispatcher, attempt: 1);
        }
    }

    private void CloseWindowsWithBrokenLayout(DateTime now)
    {
        var main = _mainWindow();
        var brokenNow = BrokenWindows(now);
        // A non-main window is closed only after two consecutive loop-suspected passes: the first
        // adds it to _suspected, the second closes it. Close is attempted once per window.
        foreach (var window in brokenNow)
        {
            if (ReferenceEquals(window, main))
            {
                Note("LayoutLoopInMainWindow",
                    "Dispatcher.UnhandledException.LayoutLoopInMainWindow: раскладка главного окна не сходится — закрыть нечего, дальше журнал держит только счётчик");
            }
            else if (!_suspected.Contains(window))
            {
                _suspected.Add(window);
            }
            else if (_closeAttempted.Add(window))
            {
                try
                {
                    Note("ClosingBrokenWindow:" + window.GetHashCode(),
                        "Dispatcher.UnhandledException.ClosingBrokenWindow (" + window.GetType().FullName + ")");
                    window.Close();
                }
                catch (Exception closeError)
                {
                    _report("Dispatcher.UnhandledException.ClosingBrokenWindowFailed", closeError);
                }
            }
        }

        // A window that recovered leaves _suspected, so it has to be seen broken twice again
        // before it is closed.
        _suspected.RemoveWhere(w => !brokenNow.Contains(w));
    }

    private void ScheduleDialogAttempt(Dispatcher dispatcher, int attempt)
    {
        // This is a one-shot timer at Background priority. It stops on its first tick, one second
        // after it starts.
        var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = CrashRepeatGate.LoopInterval
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            TryShowDialog(dispatcher, attempt);
        };
        timer.Start();
    }

    private void TryShowDialog(Dispatcher dispatcher, int attempt)
    {
        var now = _utcNow();
        var quiet = now - _lastExceptionUtc >= CrashRepeatGate.LoopInterval;
        if (quiet && BrokenWindows(now).Count == 0)
        {
            _dialogPending = false;
            // _dialogPending is cleared before the cooldown check. A dialog refused by the
            // one-minute cooldown therefore ends the cycle without a retry.
            if (!_repeats.TryTakeDialog(now))
                return;
            try
            {
                _dialogShowing = true;
                var main = _mainWindow();
                // The main window owns the dialog only while it is visible; otherwise null is
                // passed.
                _showDialog(main is { IsVisible: true } ? main : null);
            }
            catch (Exception dialogError)
            {
                _report("Dispatcher.UnhandledException.DialogFailed", dialogError);
            }
            finally
            {
                _dialogShowing = false;
            }
            return;
        }

        // With eight attempts one second apart, the dialog is retried for about eight seconds
        // before it is skipped and noted.
        if (attempt < MaxDialogAttempts)
        {
            ScheduleDialogAttempt(dispatcher, attempt + 1);
            return;
        }

        _dialogPending = false;
        Note("DialogSkipped",
            "Dispatcher.UnhandledException.DialogSkipped: исключения не стихли или раскладка окна так и не сошлась — создание диалога упало бы в неё же");
    }

    private void Note(string kind, string text)
    {
        // Each note kind is limited to one per minute. Close notes put the window's hash code into
        // the kind, so each window is limited separately.
        if (_repeats.TryTakeNote(kind, _utcNow()))
            _note(text);
    }

    private List<Window> BrokenWindows(DateTime now)
    {
        var result = new List<Window>();
        // Works on a snapshot of the windows, because closing windows elsewhere can change the
        // live set.
        foreach (var window in _windows().ToList())
        {
            if (!_firstSeenUtc.ContainsKey(window))
                _firstSeenUtc[window] = now;
            if (window.IsVisible && !window.IsMeasureValid)
            {
                // While the crash dialog is open, a pending layout in a ThemedMessageDialog does
                // not count, so the dialog cannot block itself.
                if (_dialogShowing && window is ThemedMessageDialog)
                    continue;
                if (now - _firstSeenUtc[window] < CrashRepeatGate.LoopInterval)
                    continue;
                result.Add(window);
            }
        }

        // Drops first-seen times for windows that are hidden and no longer listed by the windows
        // callback, so closed windows do not stay in the dictionary.
        foreach (var window in _firstSeenUtc.Keys.Where(w => !w.IsVisible && !result.Contains(w)).ToList())
        {
            if (!_windows().Contains(window))
                _firstSeenUtc.Remove(window);
        }
        return result;
    }
}
