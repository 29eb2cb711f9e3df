/*
 * Shows the cancelled-operation notice as a themed dialog, with its text looked up by key in the
 * localization service.
 */
using System.Windows;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Helpers;

public static partial class PageHelpers
{
    /// <summary>Сообщает, что пользователь отменил операцию; <paramref name="key"/> — ключ текста.</summary>
    public static void ShowOperationCancelled(string key)
    {
        var loc = LocalizationService.Instance;
        // The caption is the shared warning text, while the dialog shows the information icon and
        // one OK button.
        ThemedMessageDialog.Show(loc[key], loc["Common_Warning"], MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
