/*
 * Dialog that builds a release rejection reason from checked template phrases and free text, shows
 * a live preview and length counter, and enables confirmation only while the composed text passes
 * DangerousActionReason.TryNormalize. Input_Changed re-runs Refresh on every edit, and
 * Confirm_Click checks again with ReleaseRejectReason.TryAccept. Only then is the accepted text
 * stored in Reason and the dialog closed with a true result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Причина отклонения сборки: шаблоны-чеклист плюс свободное поле. Текст собирается через
/// <see cref="ReleaseRejectReason"/>; отклонить без причины нельзя.
/// </summary>
public partial class RejectReleaseDialog : Window
{
    private readonly List<TemplateItem> _templates;
    public string Reason { get; private set; } = string.Empty;

    public RejectReleaseDialog(string title)
    {
        InitializeComponent();
        Title = title;
        LocalizationService loc = LocalizationService.Instance;
        // Шаблоны и AutomationId собраны один раз из неизменного списка ключей.
        _templates = ReleaseRejectReason.TemplateKeys
            .Select((key, i) => new TemplateItem { Text = loc[key], AutomationId = $"Common_RejectReleaseDialog_Template{i + 1}" })
            .ToList();
        // Composed and Confirm_Click read the checked flags back from _templates, not from the
        // list control.
        TemplatesList.ItemsSource = _templates;
        DetailsTextBox.MaxLength = 500;
        // Runs once up front so the preview, counter and button state match the empty input before
        // any edit.
        Refresh();
    }

    /// <summary>что выбрано и что написано, сведено тем же правилом, что при подтверждении</summary>
    private string Composed() => ReleaseRejectReason.Compose(
        _templates.Where(t => t.IsChecked).Select(t => t.Text),
        DetailsTextBox.Text);

    public sealed class TemplateItem
    {
        public bool IsChecked { get; set; }
        public string Text { get; init; } = string.Empty;

        /// <summary>номер в таблице ключей, а не фраза</summary>
        public string AutomationId { get; init; } = string.Empty;
    }

    private void Refresh()
    {
        string text = Composed();
        PreviewText.Text = text;
        // Shows the trimmed length of the whole composed text against 500. Template lines are
        // counted too, so the count can pass 500 even though DetailsTextBox is capped there.
        CounterText.Text = string.Format(
            CultureInfo.CurrentCulture,
            LocalizationService.Instance["RejectRelease_CounterFmt"],
            text.Trim().Length,
            500);
        ConfirmButton.IsEnabled = DangerousActionReason.TryNormalize(text, out _);
    }

    private void Input_Changed(object sender, RoutedEventArgs e) => Refresh();

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (!ReleaseRejectReason.TryAccept(
                _templates.Where(t => t.IsChecked).Select(t => t.Text),
                DetailsTextBox.Text,
                out string accepted))
        {
            // On failure the dialog stays open, Reason stays empty, and the user can keep editing.
            return;
        }

        Reason = accepted;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
