/*
 * Wraps an async delegate as an ICommand that refuses re-entry. Execute awaits ExecuteAsync, which
 * sets a running flag, raises CanExecuteChanged, awaits the delegate, then clears the flag and
 * raises again in finally. Handlers are kept both in a local event and with CommandRequery.
 */
using System.Windows.Input;

namespace IxveLor.Infrastructure.Mvvm;

/// <summary>
/// Асинхронная команда: пока задача идёт, команда недоступна, и повторный запуск не начинается.
/// </summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private EventHandler? _canExecuteChanged;
    private bool _isRunning;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute = _ => execute();
        _canExecute = canExecute == null ? null : _ => canExecute();
    }

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add
        {
            _canExecuteChanged += value;
            CommandRequery.Subscribe(value);
        }
        remove
        {
            _canExecuteChanged -= value;
            CommandRequery.Unsubscribe(value);
        }
    }

    /// <summary>
    /// Returns false while a run is in flight, whatever the predicate says. The flag is a plain
    /// bool with no lock.
    /// </summary>
    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// An exception from the delegate escapes through this async void method, but only after
    /// finally has cleared the running flag.
    /// </summary>
    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    private async Task ExecuteAsync(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute(parameter);
        }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    private void RaiseCanExecuteChanged()
    {
        _canExecuteChanged?.Invoke(this, EventArgs.Empty);
        CommandRequery.Invalidate();
    }
}

/// <summary>Асинхронная команда с типизированным параметром.</summary>
public class AsyncRelayCommand<T> : AsyncRelayCommand
{
    /// <summary>
    /// A parameter that is not a T, including null, reaches the delegates as default(T). For
    /// example, a string given to AsyncRelayCommand&lt;int&gt; arrives as 0.
    /// </summary>
    public AsyncRelayCommand(Func<T?, Task> execute, Func<T?, bool>? canExecute = null)
        : base(
            p => execute(p is T t ? t : default),
            canExecute == null ? null : p => canExecute(p is T t ? t : default))
    {
        // The base constructor only wraps execute in lambdas without calling it, so a null still
        // throws here before the command can run.
        ArgumentNullException.ThrowIfNull(execute);
    }
}
