using System.Windows.Input;

namespace IxveLor.Infrastructure.Mvvm;

/// <summary>
/// Команда над делегатом. В WPF доступность перепроверяется вместе с
/// <c>CommandManager.RequerySuggested</c>.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute = _ => execute();
        _canExecute = canExecute == null ? null : _ => canExecute();
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandRequery.Subscribe(value);
        remove => CommandRequery.Unsubscribe(value);
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute(parameter);
        }
    }
}

/// <summary>Связь команд с перепроверкой доступности WPF; вне WPF ничего не делает.</summary>
internal static class CommandRequery
{
    public static void Subscribe(EventHandler? handler)
    {
#if WINDOWS
        CommandManager.RequerySuggested += handler;
#endif
    }

    public static void Unsubscribe(EventHandler? handler)
    {
#if WINDOWS
        CommandManager.RequerySuggested -= handler;
#endif
    }

    public static void Invalidate()
    {
#if WINDOWS
        CommandManager.InvalidateRequerySuggested();
#endif
    }
}
