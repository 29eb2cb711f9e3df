using System;
using System.Windows;
using IxveLor.Infrastructure.Legal;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.Wpf.Views;

/// <summary>
/// Modal host for <see cref="ProductAgreementWpfPrompt"/>: displays a product's
/// agreement (read-only rich text), an optional independent
/// "anonymous usage data" opt-in (shown only when the request was built with
/// UsesTelemetry=true), and the exact SHA256 of the agreement text as an
/// integrity reference.
/// </summary>
public partial class ProductAgreementDialog : Window
{
    private static LocalizationService T => LocalizationService.Instance;

    /// <summary>
    /// A fresh instance on every read, so the default Answer and a later Decline never share one
    /// object.
    /// </summary>
    private static ProductAgreementPromptAnswer Declined => new(Accepted: false, TelemetryChecked: false);

    /// <summary>
    /// Starts as declined, so closing the window by any means other than Accept reports a refusal.
    /// </summary>
    public ProductAgreementPromptAnswer Answer { get; private set; } = Declined;

    public ProductAgreementDialog(ProductAgreementPromptRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        InitializeComponent();

        TitleText.Text = T.GetString("ProductAgreement.Title", request.ProductName, request.StudioName);
        AgreementViewer.Document = AgreementFlowDocument.Build(request.Title, request.TextMarkdown);
        Sha256Text.Text = T.GetString("ProductAgreement.Sha256", request.TextSha256);

        TelemetryPanel.Visibility = request.UsesTelemetry ? Visibility.Visible : Visibility.Collapsed;
        // Forced false when the panel is hidden, so a pre-checked opt-in cannot carry over
        // invisibly.
        TelemetryOptInCheckBox.IsChecked = request.UsesTelemetry && request.TelemetryInitiallyChecked;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // Opt-in counts only while the panel is visible; a hidden but checked box still yields
        // TelemetryChecked false.
        Answer = new ProductAgreementPromptAnswer(
            Accepted: true,
            TelemetryChecked: TelemetryPanel.Visibility == Visibility.Visible
                && TelemetryOptInCheckBox.IsChecked == true);
        // Setting DialogResult on a modal window already closes it; the Close call afterwards
        // still follows it.
        DialogResult = true;
        Close();
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        Answer = Declined;
        DialogResult = false;
        Close();
    }
}
