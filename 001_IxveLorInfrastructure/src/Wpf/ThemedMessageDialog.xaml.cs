/*
 * Shows themed, modal replacements for the standard message box and a consent dialog, all built
 * from the same private constructor. The constructor binds the window to its own properties and
 * sets the icon, the button set and keyboard roles. The static entry points then layer on options:
 * automation ids, danger styling, custom button text, a checkbox and an owner. They show the
 * window and return the `MessageBoxResult` recorded by the button handlers or by `OnClosing`.
 * `BuildConsentDialog` instead returns an unshown dialog, and `AddDisclosure` can add body lines
 * before the caller shows it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.Wpf;

public partial class ThemedMessageDialog : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Stays None until a button handler sets it; OnClosing fills it for any other way of closing,
    /// so Show always returns a concrete result.
    /// </summary>
    private MessageBoxResult _result;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string TitleText { get; private set; } = string.Empty;
    public string MessageText { get; private set; } = string.Empty;
    /// <summary>
    /// Defaults only; ConfigureButtons overwrites OkButtonText for every button set, and the static
    /// entry points may overwrite it again.
    /// </summary>
    public string OkButtonText { get; private set; } = LocalizationService.Instance["Common_Ok"];
    public string NoButtonText { get; private set; } = LocalizationService.Instance["Common_No"];
    public Visibility NoButtonVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility CancelButtonVisibility { get; private set; } = Visibility.Collapsed;
    /// <summary>
    /// Defaults only; ConfigureIcon overwrites both the glyph and the brush key for every icon
    /// value.
    /// </summary>
    public string IconGlyph { get; private set; } = "i";
    public string IconBrushKey { get; private set; } = "InfoBlue";
    public string DontShowAgainText { get; private set; } = string.Empty;
    public Visibility DontShowCheckBoxVisibility { get; private set; } = Visibility.Collapsed;
    /// <summary>Two-way bound to the dialog's checkbox; read by callers after the dialog closes.</summary>
    public bool DontShowAgainChecked { get; set; }
    /// <summary>Consent mode: OK stays disabled until the consent checkbox is ticked. False
    /// elsewhere, where the checkbox is the "don't show again" toggle and must not gate the dialog.</summary>
    public bool RequireCheckedToConfirm { get; private set; }
    /// <summary>Consent mode: the policy URL opened by the policy link. Unset outside consent mode.</summary>
    public string PolicyLinkUrl { get; private set; }

    /// <summary>When set, activated links are passed to this opener instead of being launched
    /// through the shell.</summary>
    public static Func<string, bool>? LinkOpenerOverride { get; set; }

    /// <summary>
    /// Order matters here: the button visibilities set by ConfigureButtons are read by
    /// ApplyKeyboardRoles and later by MakeConfirmationSafe, OnClosing and the click handlers.
    /// </summary>
    private ThemedMessageDialog(string message, string title, MessageBoxButton button, MessageBoxImage icon)
    {
        InitializeComponent();

        // These setters raise no PropertyChanged, so values assigned later by the static entry
        // points appear only through the empty-name refresh when ShowDialog creates the window
        // handle.
        DataContext = this;
        // Properties are assigned after this point, so bindings are refreshed once before showing.
        SourceInitialized += (_, _) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));

        TitleText = title;
        MessageText = message;
        Title = title;

        ConfigureIcon(icon);
        ConfigureButtons(button);

        // ApplyKeyboardRoles must follow ConfigureButtons, because it picks the Escape button from
        // the visibilities set there.
        ApplyKeyboardRoles();
        // RequireCheckedToConfirm is still false at this point, so this call does nothing;
        // BuildConsentDialog calls it again after switching consent mode on.
        SyncConfirmButton();

        // Keep the resizable dialog on-screen. Subscribed here (not Load) so Show + ShowDialog both clamp.
        SourceInitialized += (_, _) => WindowHelper.ClampToWorkArea(this, 0.9);
    }

    /// <summary>
    /// Example: dialogId "Delete" gives "Delete_Window", "Delete_OkButton", "Delete_NoButton" and
    /// "Delete_CancelButton"; ids are set even on collapsed buttons.
    /// </summary>
    private void ApplyAutomationId(string dialogId)
    {
        AutomationProperties.SetAutomationId(this, $"{dialogId}_Window");
        AutomationProperties.SetAutomationId(OkButton, $"{dialogId}_OkButton");
        AutomationProperties.SetAutomationId(NoButton, $"{dialogId}_NoButton");
        AutomationProperties.SetAutomationId(CancelButton, $"{dialogId}_CancelButton");
    }

    /// <summary>
    /// Escape goes to Cancel when it is shown and otherwise to No; with the OK-only set, no button
    /// is marked as cancel.
    /// </summary>
    private void ApplyKeyboardRoles()
    {
        if (CancelButtonVisibility == Visibility.Visible)
        {
            CancelButton.IsCancel = true;
        }
        else if (NoButtonVisibility == Visibility.Visible)
        {
            NoButton.IsCancel = true;
        }
    }

    /// <summary>
    /// Gives OK the danger style and moves the Enter key to the safer button. Example: in
    /// ConfirmWarning's YesNo dialog, No becomes the default, so pressing Enter returns No.
    /// </summary>
    private void MakeConfirmationSafe()
    {
        OkButton.SetResourceReference(StyleProperty, "DangerButtonSolid");

        if (CancelButtonVisibility == Visibility.Visible)
        {
            OkButton.IsDefault = false;
            CancelButton.IsDefault = true;
        }
        else if (NoButtonVisibility == Visibility.Visible)
        {
            OkButton.IsDefault = false;
            NoButton.IsDefault = true;
        }
    }

    /// <summary>
    /// Covers closing without a button, such as the title-bar close: the most negative visible
    /// choice wins. YesNoCancel gives Cancel, YesNo gives No, and OK alone gives OK.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_result == MessageBoxResult.None)
        {
            _result = CancelButtonVisibility == Visibility.Visible
                ? MessageBoxResult.Cancel
                : NoButtonVisibility == Visibility.Visible
                    ? MessageBoxResult.No
                    : MessageBoxResult.OK;
        }

        base.OnClosing(e);
    }

    private void ConfigureIcon(MessageBoxImage icon)
    {
        switch (icon)
        {
            case MessageBoxImage.Question:
                IconGlyph = "?";
                IconBrushKey = "InfoBlue";
                break;
            case MessageBoxImage.Warning:
                IconGlyph = "!";
                IconBrushKey = "WarningOrange";
                break;
            case MessageBoxImage.Error:
                IconGlyph = "X";
                IconBrushKey = "ErrorRed";
                break;
            default:
                IconGlyph = "i";
                IconBrushKey = "InfoBlue";
                break;
        }

        // A resource reference rather than a fixed brush, so the badge follows theme changes while
        // the dialog is open.
        IconBadge.SetResourceReference(Border.BackgroundProperty, IconBrushKey);
    }

    private void ConfigureButtons(MessageBoxButton button)
    {
        var loc = LocalizationService.Instance;
        switch (button)
        {
            case MessageBoxButton.OKCancel:
                OkButtonText = loc["Common_Ok"];
                CancelButtonVisibility = Visibility.Visible;
                break;
            case MessageBoxButton.YesNo:
                OkButtonText = loc["Common_Yes"];
                NoButtonText = loc["Common_No"];
                NoButtonVisibility = Visibility.Visible;
                break;
            case MessageBoxButton.YesNoCancel:
                OkButtonText = loc["Common_Yes"];
                NoButtonText = loc["Common_No"];
                NoButtonVisibility = Visibility.Visible;
                CancelButtonVisibility = Visibility.Visible;
                break;
            default:
                OkButtonText = loc["Common_Ok"];
                break;
        }
    }

    /// <summary>
    /// The OK button serves as Yes whenever No is visible (YesNo, YesNoCancel) and as OK otherwise
    /// (OK, OKCancel).
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        _result = NoButtonVisibility == Visibility.Visible ? MessageBoxResult.Yes : MessageBoxResult.OK;
        DialogResult = true;
        Close();
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        _result = MessageBoxResult.No;
        DialogResult = false;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _result = MessageBoxResult.Cancel;
        DialogResult = false;
        Close();
    }

    private void ConsentCheckBox_Changed(object sender, RoutedEventArgs e)
        => SyncConfirmButton();

    /// <summary>Consent-mode gate: tick-to-enable OK. No-op outside consent mode, where the
    /// checkbox is the "don't show again" toggle and must never gate the dialog.</summary>
    private void SyncConfirmButton()
    {
        // Outside consent mode the checkbox never changes OK's enabled state.
        if (!RequireCheckedToConfirm)
        {
            return;
        }

        // IsChecked is nullable; null or indeterminate compares unequal to true and keeps OK
        // disabled.
        OkButton.IsEnabled = DontShowCheckBox.IsChecked == true;
    }

    /// <summary>Opens an activated https link through <see cref="LinkOpenerOverride"/> when set,
    /// otherwise through the shell.</summary>
    private void PolicyLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // OriginalString passes on the URL as given rather than the Uri's normalised form.
        var url = e.Uri.OriginalString;
        // https only.
        if (PaymentUrlGuard.IsHttpsUrl(url))
        {
            var opener = LinkOpenerOverride;
            if (opener is not null)
            {
                opener(url);
            }
            else
            {
                // Shell-executing the URL opens it in the default handler for the scheme.
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
                catch (Exception ex) // best-effort open — failure must not crash the dialog
                {
                    FailureFunnel.Record(ex, nameof(PolicyLink_RequestNavigate), route: null);
                }
            }
        }

        // Set in every case, including URLs that fail the https check, which are dropped without
        // opening anything.
        e.Handled = true;
    }

    public static MessageBoxResult Show(
        string message,
        string title,
        MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.Information,
        Window? owner = null,
        string? automationId = null,
        string? okButtonText = null,
        string? noButtonText = null,
        bool dangerous = false)
    {
        // Null message or title become empty strings, so the bound text and the window title are
        // never null.
        var dialog = new ThemedMessageDialog(message ?? string.Empty, title ?? string.Empty, button, icon);

        if (!string.IsNullOrWhiteSpace(automationId))
        {
            dialog.ApplyAutomationId(automationId);
        }

        // Runs after the constructor, because it reads the button visibilities that
        // ConfigureButtons set.
        if (dangerous)
        {
            dialog.MakeConfirmationSafe();
        }

        // Whitespace-only overrides are ignored, and the localized text from ConfigureButtons is
        // kept.
        if (!string.IsNullOrWhiteSpace(okButtonText))
        {
            dialog.OkButtonText = okButtonText;
        }

        if (!string.IsNullOrWhiteSpace(noButtonText))
        {
            dialog.NoButtonText = noButtonText;
        }

        // An explicit owner is used as given; otherwise a visible non-dialog window is looked up.
        var effectiveOwner = owner ?? ResolveFallbackOwner();
        if (effectiveOwner is not null && !ReferenceEquals(effectiveOwner, dialog))
        {
            dialog.Owner = effectiveOwner;
            // Activation failures are swallowed so that showing the dialog goes ahead.
            try { effectiveOwner.Activate(); } catch { }
        }
        else
        {
            // With no owner, the dialog centres on screen and stays on top so it is not lost
            // behind other windows.
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Topmost = true;
        }
        dialog.ShowDialog();

        // Read after ShowDialog returns, by which time a click handler or OnClosing has set it.
        return dialog._result;
    }

    public static void ShowError(string message, string title, Window? owner = null, string? automationId = null)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error, owner, automationId);

    /// <summary>
    /// Returns true only when OK (shown as Confirm) was clicked; No, Escape or closing the window
    /// give No and therefore false.
    /// </summary>
    public static bool Confirm(string message, string title, Window? owner = null, string? automationId = null)
    {
        var loc = LocalizationService.Instance;
        return Show(
            message,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            owner,
            automationId: automationId,
            okButtonText: loc["Common_Confirm"],
            noButtonText: loc["Common_Cancel"]) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Same as Confirm, but with the warning icon and danger styling, which also makes the
    /// Cancel-labelled No button the Enter default.
    /// </summary>
    public static bool ConfirmWarning(string message, string title, Window? owner = null, string? automationId = null)
    {
        var loc = LocalizationService.Instance;
        return Show(
            message,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            owner,
            automationId: automationId,
            okButtonText: loc["Common_Confirm"],
            noButtonText: loc["Common_Cancel"],
            dangerous: true) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Same flow as Show without danger styling or text overrides; the checkbox is a plain opt-out
    /// here and never disables OK.
    /// </summary>
    public static MessageBoxResult ShowWithCheckbox(
        string message,
        string title,
        string checkboxLabel,
        out bool dontShowAgain,
        MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.Warning,
        Window? owner = null,
        string? automationId = null)
    {
        var dialog = new ThemedMessageDialog(message ?? string.Empty, title ?? string.Empty, button, icon);

        if (!string.IsNullOrWhiteSpace(automationId))
        {
            dialog.ApplyAutomationId(automationId);
        }

        dialog.DontShowAgainText = checkboxLabel;
        dialog.DontShowCheckBoxVisibility = Visibility.Visible;
        // This text block's visibility is set directly on the control rather than through a bound
        // property.
        dialog.DontShowAgainTextBlock.Visibility = Visibility.Visible;
        dialog.DontShowAgainChecked = false;

        var effectiveOwner = owner ?? ResolveFallbackOwner();
        if (effectiveOwner is not null && !ReferenceEquals(effectiveOwner, dialog))
        {
            dialog.Owner = effectiveOwner;
            try { effectiveOwner.Activate(); } catch { }
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Topmost = true;
        }
        dialog.ShowDialog();

        // Read back after closing through the two-way binding, whichever button closed the dialog.
        dontShowAgain = dialog.DontShowAgainChecked;
        return dialog._result;
    }

    /// <summary>Builds a Yes/No consent dialog with an inline policy-link line
    /// (<paramref name="consentTextPrefix"/> + link + <paramref name="consentTextSuffix"/>) next to
    /// the consent checkbox. OK stays disabled until the checkbox is ticked. The caller shows the
    /// dialog, optionally after adding body lines with <see cref="AddDisclosure"/>.</summary>
    /// <param name="okButtonText">Optional override for the confirm button text.</param>
    /// <param name="policyLinkUrl">Opened when the policy link is activated; only https URLs are opened.</param>
    public static ThemedMessageDialog BuildConsentDialog(
        string message,
        string title,
        string consentTextPrefix,
        string consentLinkText,
        string consentTextSuffix,
        string policyLinkUrl,
        Window? owner,
        string automationId,
        string? okButtonText = null)
    {
        // Consent dialogs are always YesNo with the question icon, so OK acts as Yes, and closing
        // the window without a click records No.
        var dialog = new ThemedMessageDialog(message ?? string.Empty, title ?? string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question);

        dialog.ApplyAutomationId(automationId);
        // Stable per-control ids for UI automation.
        AutomationProperties.SetAutomationId(dialog.DontShowCheckBox, $"{automationId}_ConsentCheckBox");
        // The same checkbox control that ShowWithCheckbox uses for its opt-out serves as the
        // consent checkbox here.
        AutomationProperties.SetAutomationId(dialog.ConsentPolicyLink, $"{automationId}_ConsentPolicyLink");
        dialog.DontShowCheckBoxVisibility = Visibility.Visible;
        dialog.ConsentInline.Visibility = Visibility.Visible;
        dialog.ConsentPrefixRun.Text = consentTextPrefix ?? string.Empty;
        dialog.ConsentLinkRun.Text = consentLinkText ?? string.Empty;
        dialog.ConsentSuffixRun.Text = consentTextSuffix ?? string.Empty;
        // Stored even when empty; NavigateUri is only set for a non-blank URL.
        dialog.PolicyLinkUrl = policyLinkUrl;
        if (!string.IsNullOrWhiteSpace(policyLinkUrl))
        {
            dialog.ConsentPolicyLink.NavigateUri = new System.Uri(policyLinkUrl);
        }
        dialog.DontShowAgainChecked = false;

        // Consent mode: OK disabled until the consent checkbox is ticked.
        dialog.RequireCheckedToConfirm = true;
        if (!string.IsNullOrWhiteSpace(okButtonText))
        {
            dialog.OkButtonText = okButtonText;
        }
        // Runs now that consent mode is on, so OK starts disabled unless the checkbox is already
        // ticked; later ticks re-sync through ConsentCheckBox_Changed.
        dialog.SyncConfirmButton();

        var effectiveOwner = owner ?? ResolveFallbackOwner();
        if (effectiveOwner is not null && !ReferenceEquals(effectiveOwner, dialog))
        {
            dialog.Owner = effectiveOwner;
            try { effectiveOwner.Activate(); } catch { }
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Topmost = true;
        }

        // Returned unshown so that the caller can add disclosure lines first; OK sets DialogResult
        // true, so ShowDialog then returns true, and No returns false.
        return dialog;
    }

    /// <summary>Appends one line to the body disclosure: optional prefix text, then two links
    /// (link1 + middle + link2), then optional suffix text. An empty link text leaves that link
    /// out. Lines are separated by line breaks; call before ShowDialog.</summary>
    public void AddDisclosure(string prefix, string link1Text, string link1Url, string middle, string link2Text, string link2Url, string suffix)
    {
        // Each call builds one wrapping TextBlock; runs and links are appended only when their
        // text is non-empty.
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
        if (prefix.Length > 0)
        {
            line.Inlines.Add(new Run(prefix));
        }
        AddDisclosureLink(line, link1Text, link1Url);
        if (middle.Length > 0)
        {
            line.Inlines.Add(new Run(middle));
        }
        AddDisclosureLink(line, link2Text, link2Url);
        if (suffix.Length > 0)
        {
            line.Inlines.Add(new Run(suffix));
        }

        // A line break goes before every line except the first, so the block holds no leading or
        // trailing break.
        if (DisclosureBlock.Inlines.Count > 0)
        {
            DisclosureBlock.Inlines.Add(new LineBreak());
        }
        DisclosureBlock.Inlines.Add(line);
        // The disclosure block shows only once at least one line has been added.
        DisclosureBlock.Visibility = Visibility.Visible;
    }

    private void AddDisclosureLink(TextBlock line, string linkText, string linkUrl)
    {
        // An empty link text skips the link completely, and its URL is never read.
        if (string.IsNullOrEmpty(linkText))
        {
            return;
        }

        // Clearing TextDecorations removes the default hyperlink underline.
        var hyperlink = new Hyperlink(new Run(linkText))
        {
            TextDecorations = null
        };
        // Themed link colour.
        hyperlink.SetResourceReference(TextElement.ForegroundProperty, "AccentForeground");
        // Stable per-link id: the dialog's id plus a position suffix.
        AutomationProperties.SetAutomationId(hyperlink, $"{AutomationProperties.GetAutomationId(this)}_DisclosureLink{DisclosureBlock.Inlines.Count}");
        // The link is still shown without a URL, but it has no target and no navigation handler.
        if (!string.IsNullOrWhiteSpace(linkUrl))
        {
            hyperlink.NavigateUri = new System.Uri(linkUrl);
            // Disclosure links go through the same https check and opener as the policy link.
            hyperlink.RequestNavigate += PolicyLink_RequestNavigate;
        }
        line.Inlines.Add(hyperlink);
    }

    // Used when callers pass no owner. Only a visible window other than a message dialog
    // qualifies: the active one first, then the first visible one, then the main window.
    private static Window? ResolveFallbackOwner()
    {
        // Returns null when no Application exists, and callers then centre the dialog on screen as
        // topmost.
        var application = Application.Current;
        if (application is null)
        {
            return null;
        }

        Window? firstVisibleStandardWindow = null;
        foreach (Window window in application.Windows)
        {
            if (window is ThemedMessageDialog || !window.IsVisible)
            {
                continue;
            }

            // Remembers the first qualifying window but keeps scanning, because an active window
            // found later takes priority.
            firstVisibleStandardWindow ??= window;
            if (window.IsActive)
            {
                return window;
            }
        }

        // The main window is only a last resort and is rejected again if it is a message dialog or
        // not visible, so the result can still be null.
        var candidate = firstVisibleStandardWindow ?? application.MainWindow;
        return candidate is ThemedMessageDialog || candidate?.IsVisible != true ? null : candidate;
    }
}
