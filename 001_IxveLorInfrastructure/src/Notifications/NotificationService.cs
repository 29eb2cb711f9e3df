/*
 * Shows short-lived toasts in a host Panel. Initialize stores the panel, and each Show* method
 * picks resource keys for its colours. Show then moves to the panel's dispatcher, builds a
 * bordered TextBlock, drops the oldest children to stay within MaxVisible, and starts a
 * DispatcherTimer that removes the toast. Calls made before Initialize, or with blank text, do
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace IxveLor.Infrastructure.Notifications;

/// <summary>
/// Всплывающие уведомления окна: короткий текст в углу, который сам исчезает через заданное
/// время или по щелчку. Хост (панель окна) задаётся через <see cref="Initialize"/>; до этого
/// уведомления не показываются.
/// </summary>
public sealed class NotificationService
{
    /// <summary>Время показа, если вызывающий его не задал.</summary>
    public const int DefaultDurationMs = 4000;

    /// <summary>Больше уведомлений сразу не держится: старое уходит первым.</summary>
    public const int MaxVisible = 4;

    public static NotificationService Instance { get; } = new();

    /// <summary>
    /// Initialize may be called again. Later toasts go to the new panel, while earlier toasts are
    /// removed from the panel captured when they were shown.
    /// </summary>
    private Panel? _host;

    private NotificationService()
    {
    }

    public void Initialize(Panel host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public void ShowInfo(string message, int durationMs = DefaultDurationMs) => Show(message, durationMs, "InfoBg", "InfoText");

    public void ShowSuccess(string message, int durationMs = DefaultDurationMs) => Show(message, durationMs, "SuccessBg", "SuccessText");

    public void ShowWarning(string message, int durationMs = DefaultDurationMs) => Show(message, durationMs, "WarningBg", "WarningOrange");

    public void ShowError(string message, int durationMs = DefaultDurationMs) => Show(message, durationMs, "ErrorBg", "ErrorText");

    private void Show(string message, int durationMs, string backgroundKey, string foregroundKey)
    {
        // The local copy keeps the check and every later use on the same panel, even if Initialize
        // replaces the field in between.
        var host = _host;
        if (host == null || string.IsNullOrWhiteSpace(message))
            return;
        // A call from another thread is posted back through BeginInvoke and returns at once. The
        // re-entered Show then passes this check on the UI thread.
        if (!host.Dispatcher.CheckAccess())
        {
            host.Dispatcher.BeginInvoke(() => Show(message, durationMs, backgroundKey, foregroundKey));
            return;
        }

        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
        text.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
        var toast = new Border
        {
            Child = text,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 8, 0, 0),
            Cursor = Cursors.Hand,
        };
        toast.SetResourceReference(Border.BackgroundProperty, backgroundKey);
        toast.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        toast.BorderThickness = new Thickness(1);
        System.Windows.Automation.AutomationProperties.SetName(toast, message);

        // Counts every child of the panel, not only toasts, and removes from index 0, the oldest.
        // With four children, a fifth toast evicts the first.
        while (host.Children.Count >= MaxVisible)
            host.Children.RemoveAt(0);
        host.Children.Add(toast);

        // A duration of zero or below falls back to the default, so 0 or -1 gives 4000 ms.
        var timer = new DispatcherTimer(DispatcherPriority.Background, host.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(durationMs > 0 ? durationMs : DefaultDurationMs)
        };
        // Stopping the timer first keeps a click from being followed by a tick. A toast evicted by
        // the limit still keeps its timer until that timer fires.
        void Dismiss()
        {
            timer.Stop();
            host.Children.Remove(toast);
        }
        timer.Tick += (_, _) => Dismiss();
        toast.MouseLeftButtonUp += (_, _) => Dismiss();
        timer.Start();
    }
}
