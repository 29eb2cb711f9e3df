using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;

namespace Syberio.Commands.User.Pages;

public partial class CreateTicketDialog : Window
{
    private SupportTicketApiClient? _client;
    private CatalogApiClient? _catalogClient;
    private List<ProductListItem>? _products;
    private string? _environmentBlock;
    private string? _consentedBundlePath;
    private bool _ticketCreated;

    private static LocalizationService Loc => LocalizationService.Instance;

    /// <summary>
    /// ID of the product the ticket is about (target of the new ticket).
    /// Pre-selects the product in UI and makes routing-badge show the target studio.
    /// </summary>
    public Guid? PreselectedProductId { get; set; }

    /// <summary>
    /// If set, the dialog is used as "Report a problem" from the update button.
    /// </summary>
    public bool IsProblemReport { get; set; }

    /// <summary>
    /// The ticket created by ticket-created after submit (if DialogResult == true).
    /// </summary>
    public UserTicketDetailDto? CreatedTicket { get; private set; }

    public CreateTicketDialog()
    {
        InitializeComponent();
        // Async void in effect: an exception thrown by InitializeAsync is not observed here.
        // LoadProductsAsync and BuildEnvironmentPreview catch their own errors.
        Loaded += async (s, e) => await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        _client = AppBootstrapper.TryGetService<SupportTicketApiClient>();
        _catalogClient = AppBootstrapper.TryGetService<CatalogApiClient>();

        // Products must be loaded before SelectProductById runs below, because that method does
        // nothing while _products is null.
        await LoadProductsAsync();

        // "Report a problem" mode: pre-select TechnicalIssue and show a preview
        // of what environment will be attached to the ticket.
        if (IsProblemReport)
        {
            Title = Loc["Support_ReportTitle"];
            SelectCategoryByTag("TechnicalIssue");
            BuildEnvironmentPreview();
        }

        // Runs after the problem-report branch, so a preselected product overrides the category
        // back to ProductQuestion. The environment preview stays either way.
        if (PreselectedProductId.HasValue)
        {
            SelectCategoryByTag("ProductQuestion");
            SelectProductById(PreselectedProductId.Value);
            UpdateRoutingBadge();
        }

        ShowAttachLogsIfThereIsAReport();
    }

    /// <summary>
    /// «Прикрепить логи» is only for the problem report: without a recorded incident there is nothing
    /// to diagnose, so the button stays out of the ordinary category questions.
    /// </summary>
    private void ShowAttachLogsIfThereIsAReport()
    {
        BtnAttachLogs.Visibility = SignalSink.Current.LastReportId is null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void BtnAttachLogs_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            // The unique name keeps repeated presses from overwriting a bundle that was already
            // confirmed.
            string path = Path.Combine(Path.GetTempPath(), $"ixvelor-support-{Guid.NewGuid():N}.zip");
            SupportBundleBuilder.SupportBundleResult built = SupportBundleBuilder.Build(path);

            // Cancelling the preview clears any earlier consent, so only the bundle from the most
            // recent press is ever uploaded. A declined archive stays in the temp folder.
            _consentedBundlePath = SupportBundlePreviewDialog.Confirm(built, this) ? path : null;
        }
        catch (Exception ex)
        {
            //Присоединить его нечего: сообщение о сбое должно доехать и без этого.
            FailureFunnel.Record(ex);
            // A failed build also withdraws earlier consent, so a stale path is not uploaded
            // later.
            _consentedBundlePath = null;
            ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
        }
    }

    /// <summary>
    /// Upload the bundle the user agreed to, but only if they agreed at all. Never throws: the ticket
    /// already exists, so whatever goes wrong here cannot be reported back to the "no".
    /// </summary>
    private async Task<SupportBundleAttachOutcome> AttachIfConsentedAsync(Guid? ticketId)
    {
        // Unknown covers both "no consent given" and "no ticket id". Callers must not read it as a
        // failure.
        if (_consentedBundlePath is null || ticketId is null)
        {
            return SupportBundleAttachOutcome.Unknown;
        }

        try
        {
            return await AttachLogsAsync(ticketId.Value, _consentedBundlePath);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex);
            LoggerFactory.Default
                .CreateLogger(nameof(CreateTicketDialog))
                .Warning($"Support bundle attach failed: {ex.Message}");
            // Any exception thrown during the three upload steps ends up here, so the submit
            // handler's catch never sees upload errors once the ticket exists.
            return SupportBundleAttachOutcome.NotUploaded;
        }
    }

    /// <summary>
    /// Upload flow: get an upload URL -> PUT the archive -> confirm. Returns an outcome rather than a
    /// bool because the last step can fail while the archive itself is fine, and the two need different
    /// wording.
    ///
    /// The archive is collected in the dialog and uploaded here rather than in the collector, because
    /// collecting is supposed to stay inert while the upload must be told about the ticket first, and
    /// the ticket does not exist at the moment the user is deciding what to attach.
    /// </summary>
    private async Task<SupportBundleAttachOutcome> AttachLogsAsync(Guid ticketId, string bundlePath)
    {
        if (_client == null)
        {
            return SupportBundleAttachOutcome.NotUploaded;
        }

        var prepareResult = await _client.IssueBundleUploadUrlAsync(ticketId);
        if (!prepareResult.IsSuccess || prepareResult.Data is null)
        {
            return SupportBundleAttachOutcome.NotUploaded;
        }

        // The upload is attempted only after the server has issued a URL, and confirmation only
        // after the PUT succeeds. Each failure before confirmation collapses to NotUploaded.
        var uploadResult = await _client.UploadBundleAsync(prepareResult.Data.UploadUrl, bundlePath);
        if (!uploadResult.IsSuccess)
        {
            return SupportBundleAttachOutcome.NotUploaded;
        }

        var confirmResult = await _client.ConfirmBundleUploadAsync(ticketId);
        return confirmResult.IsSuccess
            ? SupportBundleAttachOutcome.Attached
            : SupportBundleAttachDisplay.ConfirmFailure(confirmResult.ErrorCode);
    }

    /// <summary>
    /// Fills <see cref="PreviewPanel"/> with the same environment that <see cref="ComposeEnvironmentBlock"/>
    /// appends to the description on submit, so the user sees what will actually leave the machine.
    /// Collection may never break the ticket form: on failure the preview is simply hidden.
    /// </summary>
    private void BuildEnvironmentPreview()
    {
        try
        {
            // The block is captured once, while the dialog opens. Submit sends this stored text,
            // so the preview and the description match exactly. When not in problem-report mode,
            // or when composition fails, nothing is appended.
            _environmentBlock = ComposeEnvironmentBlock();
            PreviewHeader.Text = Loc["Support_WhatWillBeSent"];
            PreviewHint.Text = Loc["Support_PreviewHint"];
            PreviewBody.Text = _environmentBlock;
            PreviewPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex);
            _environmentBlock = null;
            PreviewPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Renders <see cref="SignalContext"/> (plus the locally detected AutoCAD hosts) as the block
    /// that is appended to the ticket description.
    /// The strings stay inside the block on purpose: server description stays a single <c>string</c>.
    /// </summary>
    public static string ComposeEnvironmentBlock()
    {
        var signal = new SignalContext();

        var lines = new List<string>
        {
            "--- среда ---",
            $"панель: {signal.PanelBuild ?? "unknown"}",
            DescribeInstalledHosts(
                EnvironmentSnapshotCollector.ReadInstalledHosts()
                    .Select(h => (h.ProductName, h.ReleaseCode))),
        };

        var runningHost = DescribeRunningHost(signal.HostApp, signal.HostVersion, signal.HostReleaseCode);
        if (runningHost is not null)
        {
            lines.Add(runningHost);
        }

        // OsName.Display is called only when Os is non-null. A missing OS is shown as "unknown",
        // the same as the other fields.
        lines.Add($"ОС: {(signal.Os is null ? "unknown" : OsName.Display(signal.Os, Loc["Devices_OsWithBuildFmt"]))}");
        lines.Add($".NET: {signal.DotNetVersion ?? "unknown"}");
        lines.Add($"локаль: {signal.Locale ?? "unknown"}");

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Шапка для блока окружения, когда запустилась именно ЭТА версия. <c>null</c>, если хост не записался:
    /// тогда строку про установленные версии пишет уже <see cref="DescribeInstalledHosts"/>, врать про
    /// текущий запуск незачем.
    /// </summary>
    public static string? DescribeRunningHost(string? app, string? version, string? releaseCode)
    {
        if (app is null)
        {
            return null;
        }

        // TrimEnd drops the trailing space when version is null or empty. For example, app
        // "AutoCAD" with version null gives "AutoCAD".
        string host = (app + " " + version).TrimEnd();

        return $"хост (запущен): {host}, релизный код {releaseCode ?? "не найден"}";
    }

    public static string DescribeInstalledHosts(IEnumerable<(string? ProductName, string ReleaseCode)> installed)
    {
        // The order is ordinal and descending by release code, so the output is stable for a given
        // set of hosts. Duplicate entries are kept as they are. A null ProductName falls back to
        // "AutoCAD".
        var hosts = installed
            .OrderByDescending(h => h.ReleaseCode, StringComparer.Ordinal)
            .Select(h => $"{h.ProductName ?? "AutoCAD"}, релизный код {h.ReleaseCode}")
            .ToList();

        // -- в одну строку: блок и так уходит в текст обращения, лишние переводы строки там шумят.
        return hosts.Count == 0
            ? "хост (установлен): не найден"
            : "хост (установлен): " + string.Join("; ", hosts);
    }

    private async Task LoadProductsAsync()
    {
        try
        {
            if (_catalogClient == null)
            {
                return;
            }

            // Only the first page of up to 100 products is loaded. A preselected product that is
            // not on it is silently left unselected.
            var result = await _catalogClient.GetProductsAsync(
                new ProductFilter { PageSize = 100 });

            if (result.IsSuccess && result.Data != null)
            {
                _products = result.Data.Items;
                CmbProduct.ItemsSource = _products;
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex);
        }
    }

    private void SelectCategoryByTag(string tag)
    {
        foreach (ComboBoxItem item in CmbCategory.Items)
        {
            if (item.Tag is string itemTag && itemTag == tag)
            {
                CmbCategory.SelectedItem = item;
                return;
            }
        }
    }

    private void SelectProductById(Guid productId)
    {
        if (_products == null)
        {
            return;
        }

        var product = _products.FirstOrDefault(p => p.Id == productId);
        if (product != null)
        {
            CmbProduct.SelectedItem = product;
        }
    }

    private void CmbCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex="0" in XAML raises SelectionChanged during InitializeComponent, before the
        // later named elements exist, so this guard is required.
        if (ProductPanel == null || RoutingText == null)
        {
            return;
        }

        if (CmbCategory.SelectedItem is not ComboBoxItem selected)
        {
            return;
        }

        string? category = selected.Tag as string;
        bool showProduct = category == "ProductQuestion";
        ProductPanel.Visibility = showProduct ? Visibility.Visible : Visibility.Collapsed;
        UpdateRoutingBadge();
    }

    private void CmbProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This guard is needed for the same reason: the handler can fire while the XAML is still
        // loading and RoutingText is not assigned yet.
        if (RoutingText == null)
        {
            return;
        }

        UpdateRoutingBadge();
    }

    private void UpdateRoutingBadge()
    {
        // A product name is shown only for ProductQuestion with a product chosen. Every other
        // state, including a question with no product, shows the platform text.
        if (CmbCategory.SelectedItem is not ComboBoxItem selected)
        {
            return;
        }

        string? category = selected.Tag as string;
        if (category == "ProductQuestion" &&
            CmbProduct.SelectedItem is ProductListItem product)
        {
            RoutingText.Text = string.Format(Loc["Support_BudetOtpravlenRazrabotchikuFmt"], product.StudioName);
        }
        else
        {
            RoutingText.Text = Loc["Support_WillBeSentToPlatform"];
        }
    }

    /// <summary>
    /// Two-phase submit. Once a ticket exists, every later press only closes the dialog with
    /// DialogResult true, so one dialog can never create a second ticket, even when the log upload
    /// failed and the warning is left showing.
    /// </summary>
    private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
    {
        // Second press: the ticket already exists but the logs could not be uploaded
        // with it. Retrying here would create a duplicate ticket for the same problem,
        // so the second press only closes the dialog.
        if (_ticketCreated)
        {
            DialogResult = true;
            Close();
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;

        if (string.IsNullOrWhiteSpace(TxtSubject.Text))
        {
            ShowError(Loc["Support_EnterSubject"]);
            return;
        }

        if (string.IsNullOrWhiteSpace(TxtDescription.Text))
        {
            ShowError(Loc["Support_EnterDescription"]);
            return;
        }

        // If no item is selected or an item has no tag, the category falls back to "General".
        string category =
            (CmbCategory.SelectedItem as ComboBoxItem)?.Tag as string ?? "General";

        if (category == "ProductQuestion" && CmbProduct.SelectedItem == null)
        {
            ShowError(Loc["Support_SelectProductForCategory"]);
            return;
        }

        if (_client == null)
        {
            ShowError(Loc["Error_ServerConnectionFailed"]);
            return;
        }

        try
        {
            // Disabled while the request is in flight so a second click cannot start a parallel
            // create before _ticketCreated is set.
            BtnSubmit.IsEnabled = false;
            BtnSubmit.Content = Loc["Common_Sending"];

            var request = new CreateSupportTicketRequestDto
            {
                Subject = TxtSubject.Text.Trim(),
                Description = _environmentBlock is null
                    ? TxtDescription.Text.Trim()
                    : TxtDescription.Text.Trim()
                      + Environment.NewLine + Environment.NewLine
                      + _environmentBlock,
                Category = category,
                RelatedProductId = (CmbProduct.SelectedItem as ProductListItem)?.Id,
                ReportId = SignalSink.Current.LastReportId
            };

            var result = await _client.CreateSupportTicketAsync(request);

            if (result.IsSuccess)
            {
                CreatedTicket = result.Data;
                // Set before the attach step and never reset. Every later path relies on it: the
                // finally block relabels the button as Close, and the next press takes the early
                // close branch.
                _ticketCreated = true;
                // When result.Data is null, the ticket counts as created but there is no id to
                // attach to. AttachIfConsentedAsync then returns Unknown, and whether a warning
                // shows depends on MessageKeyFor.
                var attachOutcome = await AttachIfConsentedAsync(result.Data?.Id);
                var warningKey = SupportBundleAttachDisplay.MessageKeyFor(attachOutcome);
                if (warningKey is not null)
                {
                    //Сам тикет уже создан, поэтому диалог не закрывается: пользователь должен
                    //знать, что до службы документы дошли частично.
                    ShowError(Loc[warningKey]);
                    return;
                }

                DialogResult = true;
                Close();
            }
            else
            {
                ShowError(result.ErrorMessage ?? Loc["Error_CreateTicketFailed"]);
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex);
            ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
        }
        finally
        {
            BtnSubmit.IsEnabled = true;
            // This runs after the early return in the warning branch too. So after a partial
            // failure the button is enabled again, now reading Close, and the attach-logs button
            // is hidden, because consent can no longer reach the ticket that was already created.
            BtnSubmit.Content = _ticketCreated ? Loc["Common_Close"] : Loc["Common_Send"];
            if (_ticketCreated)
            {
                BtnAttachLogs.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
