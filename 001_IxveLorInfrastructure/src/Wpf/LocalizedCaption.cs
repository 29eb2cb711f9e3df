using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Временно задаёт текст языкового свойства (заголовок/подпись) и ВОССТАНАВЛИВАЕТ его
/// потом. <see cref="FrameworkElement.SetResourceReference(DependencyProperty, object)"/>
/// заменяет binding/StaticResource на локальное значение безвозвратно (повторное
/// прихождение в окно больше ничего не переводит). Здесь снимок биндинга запоминается
/// на элементе, и <see cref="Restore"/> возвращает его.
/// </summary>
public static class LocalizedCaption
{
    /// <summary>
    /// Snapshots are kept per element in a dictionary keyed by property, so one element can hold
    /// captions for several properties at once.
    /// </summary>
    private static readonly DependencyProperty SnapshotsProperty =
        DependencyProperty.RegisterAttached("Snapshots", typeof(Dictionary<DependencyProperty, BindingBase?>),
            typeof(LocalizedCaption), new PropertyMetadata(null));

    /// <summary>Задать текст, запомнив исходный биндинг (однократно).</summary>
    public static void SetTransient(DependencyObject element, DependencyProperty property, object? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(property);

        var snapshots = Snapshots(element);
        // Only the first call takes the snapshot; after the local value is set the binding is
        // gone, so a later snapshot would record null and lose the original.
        if (!snapshots.ContainsKey(property))
            snapshots[property] = BindingOperations.GetBindingBase(element, property);

        element.SetValue(property, value);
    }

    /// <summary>
    /// Восстановить текст свойства: вернуть сохранённый биндинг (если он был) или
    /// установить <paramref name="fallback"/> локальным значением.
    /// </summary>
    public static void Restore(DependencyObject element, DependencyProperty property, object? fallback)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(property);

        var snapshots = Snapshots(element);
        // A snapshot of null means the property had no binding at first, so the code falls through
        // and writes the fallback instead.
        if (snapshots.TryGetValue(property, out var binding) && binding is not null)
        {
            BindingOperations.SetBinding(element, property, binding);
            return;
        }

        // Снимка нет, а биндинг на свойстве есть — локальное значение его затёрло бы.
        if (!snapshots.ContainsKey(property) &&
            BindingOperations.GetBindingBase(element, property) is not null)
            return;

        // Reached when the snapshot was null, or when there is no snapshot and no live binding;
        // the fallback then becomes a plain local value.
        element.SetValue(property, fallback);
    }

    /// <summary>У свойства был биндинг (общий текст/TextKey) — мутировать нельзя, он
    /// перепишется обратно. Отличает «текст есть статически» от «текста нет вообще».</summary>
    public static bool HadBinding(DependencyObject element, DependencyProperty property)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(property);

        // False both when SetTransient was never called for this property and when it had no
        // binding at that time.
        return Snapshots(element).TryGetValue(property, out var binding) && binding is not null;
    }

    private static Dictionary<DependencyProperty, BindingBase?> Snapshots(DependencyObject element)
    {
        // The dictionary is created lazily on first use and stored on the element, so it lives
        // exactly as long as the element does.
        if (element.GetValue(SnapshotsProperty) is not Dictionary<DependencyProperty, BindingBase?> dict)
        {
            dict = new Dictionary<DependencyProperty, BindingBase?>();
            element.SetValue(SnapshotsProperty, dict);
        }

        return dict;
    }
}
