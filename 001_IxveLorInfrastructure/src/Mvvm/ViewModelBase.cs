using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IxveLor.Infrastructure.Mvvm;

/// <summary>
/// Основа моделей представления: оповещение об изменении свойств.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Записывает значение и оповещает; равное значение ничего не меняет и возвращает false.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>То же, затем вызывает <paramref name="onChanged"/>, если значение изменилось.</summary>
    protected bool SetProperty<T>(ref T field, T value, Action onChanged, [CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, propertyName))
        {
            return false;
        }

        onChanged?.Invoke();
        return true;
    }
}
