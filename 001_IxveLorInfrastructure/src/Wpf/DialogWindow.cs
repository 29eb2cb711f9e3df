using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace IxveLor.Infrastructure.Wpf
{
    // Attached behaviour for modal dialog windows: a per-window automation id
    // for the caption Close button, the title-bar "Close" command binding, and
    // Escape-to-close. The dialog look itself comes from the DialogWindowStyle
    // resource.
    public static class DialogWindow
    {
        public const string StyleKey = "DialogWindowStyle";
        public const string FallbackCloseButtonId = "Dialog_Caption_CloseButton";
        public const string ClosePartName = "PART_DialogClose";

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled", typeof(bool), typeof(DialogWindow),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static readonly DependencyProperty CloseButtonIdProperty =
            DependencyProperty.RegisterAttached(
                "CloseButtonId", typeof(string), typeof(DialogWindow),
                new PropertyMetadata(FallbackCloseButtonId));

        // Marks the window once the one-time wiring (title-bar Close command
        // binding, automation ids) has been applied.
        private static readonly DependencyProperty IsAttachedProperty =
            DependencyProperty.RegisterAttached(
                "IsAttached", typeof(bool), typeof(DialogWindow),
                new PropertyMetadata(false));

        public static bool GetIsEnabled(DependencyObject element)
            => (bool)element.GetValue(IsEnabledProperty);

        public static void SetIsEnabled(DependencyObject element, bool value)
            => element.SetValue(IsEnabledProperty, value);

        public static string GetCloseButtonId(DependencyObject element)
            => (string)element.GetValue(CloseButtonIdProperty);

        public static void SetCloseButtonId(DependencyObject element, string value)
            => element.SetValue(CloseButtonIdProperty, value);

        // Per-window id for the caption Close button: the window's AutomationId
        // with a fixed suffix. A window with no AutomationId falls back to the
        // single static id.
        public static string CloseButtonIdFor(string? windowAutomationId)
        {
            if (!string.IsNullOrWhiteSpace(windowAutomationId))
            {
                // Example: an AutomationId "  Edit " gives "Edit_CaptionClose"; whitespace-only or
                // null ids use the fallback.
                return windowAutomationId.Trim() + "_CaptionClose";
            }
            return FallbackCloseButtonId;
        }

        // Applies the dialog-window look and behaviour to a window: clears the
        // local colour overrides so the shared style renders, and applies it.
        public static void Apply(Window window)
        {
            System.ArgumentNullException.ThrowIfNull(window);
            // Local values outrank style setters, so they are cleared first or the shared style's
            // colours would not show.
            window.ClearValue(Control.BackgroundProperty);
            window.ClearValue(Control.ForegroundProperty);
            window.SetResourceReference(FrameworkElement.StyleProperty, StyleKey);
            // Escape closes the window, unless the dialog hosts its own cancel
            // button, which already handles Escape natively.
            window.KeyDown += (_, e) =>
            {
                // Already-handled keys are left alone, and a cancel button in the tree takes
                // Escape itself, so the window is not closed twice.
                if (e.Key == System.Windows.Input.Key.Escape
                    && !e.Handled
                    && !HasCancelButton(window))
                {
                    e.Handled = true;
                    window.Close();
                }
            };
        }

        // True when `root` or any logical descendant Button carries
        // `Button.IsCancel = True`.
        public static bool HasCancelButton(System.Windows.DependencyObject root)
        {
            System.ArgumentNullException.ThrowIfNull(root);
            if (root is Button button && button.IsCancel)
            {
                return true;
            }
            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(root))
            {
                if (child is System.Windows.DependencyObject d && HasCancelButton(d))
                {
                    return true;
                }
            }
            return false;
        }

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Runs only on a transition to true for a Window, and the IsAttached marker keeps
            // later toggles from adding a second binding and handlers.
            if (d is not Window window
                || e.NewValue is not bool isEnabled || !isEnabled
                || (bool)window.GetValue(IsAttachedProperty))
            {
                return;
            }
            window.SetValue(IsAttachedProperty, true);
            AttachStandardClose(window);
        }

        private static void AttachStandardClose(Window window)
        {

            // Title-bar Close box -> standard WPF Close command -> Window.Close.
            window.CommandBindings.Add(new System.Windows.Input.CommandBinding(
                SystemCommands.CloseWindowCommand, (_, _) => SystemCommands.CloseWindow(window)));

            UpdateCloseButtonId(window);
            // Called again on Loaded because the template, and its close part, may not exist yet
            // when wiring first runs.
            window.Loaded += (_, _) => UpdateCloseButtonId(window);

            // Clamp to the work area once the window handle exists, and
            // re-measure once after the first render.
            window.SourceInitialized += OnSourceInitialized;
            window.ContentRendered += OnFirstContentRendered;
        }

        private static void OnSourceInitialized(object? sender, System.EventArgs e)
        {
            if (sender is not Window window)
            {
                return;
            }
            // Unsubscribes itself so clamping to 90% of the work area happens only on the first
            // handle creation.
            window.SourceInitialized -= OnSourceInitialized;
            IxveLor.Infrastructure.Wpf.Helpers.WindowHelper.ClampToWorkArea(window, 0.9);
        }

        private static void OnFirstContentRendered(object? sender, System.EventArgs e)
        {
            if (sender is not Window window)
            {
                return;
            }
            window.ContentRendered -= OnFirstContentRendered;
            var priorSizeToContent = window.SizeToContent;
            // A manual-size window has nothing to re-measure and is left as it is.
            if (priorSizeToContent == SizeToContent.Manual)
            {
                return;
            }
            // Toggling through Manual forces WPF to size the window to the content as first
            // rendered.
            window.SizeToContent = SizeToContent.Manual;
            window.SizeToContent = priorSizeToContent;
        }

        private static void UpdateCloseButtonId(Window window)
        {
            var id = CloseButtonIdFor(AutomationProperties.GetAutomationId(window));
            SetCloseButtonId(window, id);
            if (window.Template?.FindName(ClosePartName, window) is Button close)
            {
                AutomationProperties.SetAutomationId(close, id);
            }
        }
    }
}
