using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Единая дисциплина offline-гейтинга действий окна.
///
/// <para>
/// Гейтится только подтверждённый офлайн: «ещё не знаем» считается онлайном.
/// </para>
///
/// <para>
/// Применённый гейт помечается ключом в <see cref="FrameworkElement.Resources"/> — по нему
/// <see cref="FindGated"/> находит такие элементы в визуальном дереве.
/// </para>
/// </summary>
public static class OfflineGate
{
    /// <summary>
    /// Only the presence of this resource key is checked, not its value; once set, it is never
    /// removed.
    /// </summary>
    private const string GatedKey = "IxveLor.OfflineGated";

    /// <summary>Гейт действия-кнопки/пункта меню по подтверждённому офлайну.</summary>
    public static void Apply(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Состояние сети читается в момент применения гейта.
        var offline = ConnectivityMonitor.Instance.IsOfflineConfirmed;
        // Because the state is read only once, the element does not re-enable by itself when the
        // connection returns. Callers find it again through FindGated and call Apply once more.
        element.IsEnabled = !offline;
        element.ToolTip = offline
            ? LocalizationService.Instance["Offline_ActionUnavailable"]
            : null;
        // У отключённой кнопки без этого флага tooltip не показывается вовсе.
        ToolTipService.SetShowOnDisabled(element, true);
        // Apply can be called many times on the same element; it overwrites the same key each
        // time.
        element.Resources[GatedKey] = true;
    }

    /// <summary>Действия, применённые через <see cref="Apply"/>, — в визуальном дереве.</summary>
    public static IEnumerable<FrameworkElement> FindGated(DependencyObject root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // This is a depth-first walk of the whole subtree, and the root itself is never returned.
        // Elements not yet in the visual tree are not found.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // The search goes on into children of a gated element, so gated elements nested inside
            // each other are all returned.
            if (child is FrameworkElement fe && fe.Resources.Contains(GatedKey))
                yield return fe;
            foreach (var nested in FindGated(child))
                yield return nested;
        }
    }
}
