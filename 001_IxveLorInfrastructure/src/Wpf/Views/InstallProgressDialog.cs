/*
 * Builds a modeless progress window in code and keeps its view state in a few fields. The caller
 * sets the heading with SetProductInfo, fills the step list with AddStandardInstallSteps, then
 * feeds reports through ReportProgress. On the UI thread, ReportProgress calls MarkStep to update
 * the steps, the bar and the status line. The operation watches CancellationToken. The Cancel
 * button and closing the window both go through RequestCancel, which cancels once and only before
 * MarkStep has seen the final step.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Views;

/// <summary>
/// Немодальное окно хода установки, обновления, удаления или восстановления продукта: название,
/// операция, полоса процента, шаги и кнопка отмены. Отмена (кнопкой или закрытием окна до конца
/// операции) взводит <see cref="CancellationToken"/>.
/// </summary>
public sealed partial class InstallProgressDialog : Window
{
    /// <summary>Ключи стандартных шагов, по одному на этап до завершения.</summary>
    private static readonly string[] StandardStepKeys =
    {
        "Install.Dialog.Step.Preparing",
        "Install.Dialog.Step.Downloading",
        "Install.Dialog.Step.Verifying",
        "Install.Dialog.Step.Extracting",
        "Install.Dialog.Step.Installing",
        "Install.Dialog.Step.Registering",
    };

    /// <summary>
    /// Owned by the window and disposed in OnClosed. Reading CancellationToken after that throws
    /// ObjectDisposedException, so take the token before the window can close.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Bound as the ItemsSource of the step list. Each item raises a change notification when its
    /// Status changes, so MarkStep only has to set statuses.
    /// </summary>
    private readonly ObservableCollection<ProgressStepItem> _steps = new();
    private readonly TextBlock _productText;
    private readonly TextBlock _operationText;
    private readonly TextBlock _statusText;
    private readonly ProgressBar _bar;
    private readonly Button _cancelButton;
    /// <summary>
    /// Set once the final step index is reported, and from then on RequestCancel does nothing.
    /// </summary>
    private bool _finished;

    public InstallProgressDialog()
    {
        var loc = LocalizationService.Instance;
        Title = loc["Install.Dialog.Title"];
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogWindow.SetIsEnabled(this, true);
        DialogWindow.Apply(this);

        _productText = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _productText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        _operationText = new TextBlock { Margin = new Thickness(0, 2, 0, 10), TextWrapping = TextWrapping.Wrap };
        _operationText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        // Stays indeterminate until the first report, when MarkStep switches it to the percentage.
        _bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, IsIndeterminate = true };
        _statusText = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        _statusText.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");

        var steps = new ItemsControl { Margin = new Thickness(0, 10, 0, 0), ItemsSource = _steps, ItemTemplate = StepTemplate() };

        // isCancel makes Esc press this button as well.
        _cancelButton = DialogButtons.Secondary(loc["Common_Cancel"], isCancel: true);
        _cancelButton.Click += (_, _) => RequestCancel();

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        body.Children.Add(_productText);
        body.Children.Add(_operationText);
        body.Children.Add(_bar);
        body.Children.Add(_statusText);
        body.Children.Add(steps);

        var root = new DockPanel();
        var footer = DialogButtons.Footer(_cancelButton);
        DockPanel.SetDock(footer, Dock.Bottom);
        // Docked first so the body, as the last child, fills the rest of the window.
        root.Children.Add(footer);
        root.Children.Add(body);
        Content = root;

    }

    /// <summary>Взводится, когда пользователь отменил операцию.</summary>
    public CancellationToken CancellationToken => _cancellation.Token;

    public void SetProductInfo(string productName, string operation)
    {
        // A null argument becomes empty text.
        _productText.Text = productName ?? string.Empty;
        _operationText.Text = operation ?? string.Empty;
    }

    /// <summary>Шаги подготовки, загрузки, проверки, распаковки, установки и регистрации.</summary>
    public void AddStandardInstallSteps()
    {
        var loc = LocalizationService.Instance;
        // Cleared first, so a second call does not duplicate the steps.
        _steps.Clear();
        foreach (var key in StandardStepKeys)
            _steps.Add(new ProgressStepItem { Text = loc[key], Status = ProgressStepStatus.Pending });
    }

    /// <summary>
    /// Отмечает шаги до <paramref name="stepIndex"/> завершёнными, его — идущим; индекс за
    /// последним шагом завершает все.
    /// </summary>
    private void MarkStep(int stepIndex, double percent, string? message)
    {
        // Example: stepIndex 2 marks steps 0 and 1 Completed, step 2 InProgress and steps 3 to 5
        // Pending, while stepIndex 6 marks all six Completed. With no steps added, the loop does
        // nothing, but the bar and status still update.
        for (var i = 0; i < _steps.Count; i++)
        {
            _steps[i].Status = i < stepIndex
                ? ProgressStepStatus.Completed
                : i == stepIndex ? ProgressStepStatus.InProgress : ProgressStepStatus.Pending;
        }

        _bar.IsIndeterminate = false;
        // Out-of-range values are clamped, so 130 shows as 100 and -5 as 0.
        _bar.Value = Math.Clamp(percent, 0, 100);
        // A blank or null message keeps the previous status line.
        if (!string.IsNullOrWhiteSpace(message))
            _statusText.Text = message;

        // Compared with the number of standard keys rather than the number of listed steps, so
        // finishing works even with an empty step list.
        if (stepIndex >= StandardStepKeys.Length)
        {
            _finished = true;
            _cancelButton.IsEnabled = false;
        }
    }

    private void RequestCancel()
    {
        // Cancelling happens at most once: a second click, a close after a cancel, or a cancel
        // after finishing changes nothing.
        if (_finished || _cancellation.IsCancellationRequested)
            return;
        // Cancel runs the token's registered callbacks synchronously on this thread, which is the
        // UI thread.
        _cancellation.Cancel();
        _cancelButton.IsEnabled = false;
        _statusText.Text = LocalizationService.Instance["Install.Dialog.Cancelling"];
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing the window while the operation still runs asks it to stop.
        RequestCancel();
        // The close is not held back: the window closes whether or not the operation has stopped
        // yet.
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Disposed only after closing, once RequestCancel in OnClosing has had its chance to
        // cancel.
        _cancellation.Dispose();
    }

    /// <summary>
    /// Each step row is a DockPanel holding a 20-wide mark column, then the text, which as the last
    /// child takes the remaining width and wraps.
    /// </summary>
    private static DataTemplate StepTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.SetValue(MarginProperty, new Thickness(0, 2, 0, 2));
        var status = new FrameworkElementFactory(typeof(TextBlock));
        // The mark follows Status through StepMarkConverter and refreshes whenever
        // ProgressStepItem raises its change notification.
        status.SetBinding(TextBlock.TextProperty, new Binding(nameof(ProgressStepItem.Status)) { Converter = new StepMarkConverter() });
        status.SetValue(FrameworkElement.WidthProperty, 20.0);
        status.SetResourceReference(TextBlock.ForegroundProperty, "AccentForeground");
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(ProgressStepItem.Text)));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        panel.AppendChild(status);
        panel.AppendChild(text);
        return new DataTemplate { VisualTree = panel };
    }

    private sealed class StepMarkConverter : IValueConverter
    {
        /// <summary>
        /// Pending, and any value that is not a ProgressStepStatus, shows a middle dot.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value switch
        {
            ProgressStepStatus.Completed => "✓",
            ProgressStepStatus.InProgress => "›",
            ProgressStepStatus.Failed => "✗",
            _ => "·",
        };

        /// <summary>
        /// TextBlock.Text binds one-way by default, so this direction is not used by the template.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
