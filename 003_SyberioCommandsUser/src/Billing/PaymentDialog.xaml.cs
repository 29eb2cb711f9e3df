/*
 * Runs the payment flow as a modal WPF window around a PaymentWindowModel. The static Show method
 * resolves the payment services, builds the model with callbacks for coverage confirmation, status
 * watching, hand-over to purchases and maintenance text, then runs the window. When the window
 * closes, it turns the model's final state into a PaymentDialogOutcome. While the window is open,
 * button and text events forward to the model's async methods, and each Changed event from the
 * model calls Refresh, which redraws panels, step markers, the help line and buttons from the
 * model's current state. An unexpected exception from a model call is recorded and replaced by a
 * generic help text, which stays until the next Continue, Apply promo or Pay click. Closing is
 * refused while the model is busy.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Navigation;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Controls;

namespace Syberio.Commands.User.Billing;

/// <summary>
/// Клиентская модалка выбора тарифа и оплаты. Тонкая оболочка: состояние ведет
/// <see cref="PaymentWindowModel"/>, экран только связывает события и показывает снимок.
/// </summary>
public partial class PaymentDialog : Window
{
    /// <summary>
    /// This dialog's only source of state: Refresh and UpdateButtons read it and never keep their
    /// own copies.
    /// </summary>
    private readonly PaymentWindowModel windowModel;
    /// <summary>
    /// Refresh runs on every model change, so without this flag each refresh at the Tariff step
    /// would add another full set of radio buttons to ChoicesPanel.
    /// </summary>
    private bool choicesBuilt;
    /// <summary>
    /// Generic help text set after an unexpected exception. Refresh shows it ahead of any model
    /// refusal, and the Continue, Apply promo and Pay handlers clear it before their next attempt.
    /// </summary>
    private string? helpOverride;

    public PaymentDialog(PaymentWindowModel model)
    {
        windowModel = model ?? throw new ArgumentNullException(nameof(model));
        // The model becomes the DataContext before InitializeComponent, so XAML bindings have it
        // from the moment they are created.
        DataContext = windowModel;
        InitializeComponent();
        // OnModelChanged moves the redraw onto the UI thread if the model raises Changed from
        // elsewhere.
        windowModel.Changed += OnModelChanged;
        // The flow starts only on Loaded, so anything the model shows during start can already be
        // drawn into the window.
        Loaded += OnLoaded;
        // The legal text depends only on localization, not on model state, so it is filled once
        // here instead of in Refresh.
        LocalizeLegalText();
        Closing += OnClosing;
    }

    private static LocalizationService Loc
        => LocalizationService.Instance;

    /// <summary>
    /// Открывает окно оплаты модально и возвращает его исход.
    /// </summary>
    public static PaymentDialogOutcome Show(Window? owner, PaymentWindowRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Services are optional lookups. If either the flow service or the API client is missing,
        // an error box is shown and no window opens, and the outcome is Unknown with no hand-over
        // and no refusal code.
        var flow = AppBootstrapper.TryGetService<IPaymentFlowService>();
        var api = AppBootstrapper.TryGetService<PaymentApiClient>();
        if (flow is null || api is null)
        {
            ThemedMessageDialog.Show(
                Loc["PaymentServiceUnavailable"],
                Loc["PaymentWindowTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                null);
            return new PaymentDialogOutcome(PaymentResultKind.Unknown, null, null);
        }

        var maintenanceApi = AppBootstrapper.TryGetService<CatalogApiClient>();
        (Guid OrderId, Guid? PlanId)? handedOver = null;
        // Declared before the model so the coverage callback can capture it. Until the assignment
        // below it is null, and the callback falls back to the owner window.
        PaymentDialog? dialog = null;
        var model = new PaymentWindowModel(request, new PaymentWindowSeams
        {
            // Подтверждение покрытия пула показывается поверх окна оплаты, пока оно открыто.
            ConfirmCoverageAsync = choice => PoolCoverageWarning.ConfirmPurchaseAsync(dialog ?? owner, choice.Spec.ProductId, choice.PlanTier),
            Flow = flow,
            CreateWatcher = () => PaymentStatusWatcher.ForPaymentWindow(api),
            HandOverToPurchases = (orderId, planId) => handedOver = (orderId, planId),
            // Текст предложения обслуживания для оплаченного сервиса.
            DescribeMaintenanceOfferAsync = (productId, tenant) => PaymentStatusWatcher.MaintenanceOfferTextAsync(maintenanceApi!, productId, tenant)
        });
        dialog = new PaymentDialog(model) { Owner = owner };
        // ShowDialog blocks until the window closes, so the model's Result, RefusalCodes and
        // Refusal read below are its final state.
        dialog.ShowDialog();

        // The refusal code comes from the RefusalCodes lookup. Only when that yields null does the
        // ErrorCode of the last Refusal, if any, take its place.
        var refusalCode = model.RefusalCodes.FirstOrDefault(PaymentRefusals.EntitlementAlreadyGranted)
            ?? model.Refusal?.ErrorCode;
        return new PaymentDialogOutcome(model.Result, handedOver, refusalCode);
    }

    /// <summary>
    /// Открытие окна оплаты из страницы приложения. Если заказ передан в покупки, главное окно
    /// получает его идентификаторы и переходит в раздел Purchases.
    /// </summary>
    public static PaymentDialogOutcome ShowFrom(FrameworkElement page, PaymentWindowRequest request)
    {
        ArgumentNullException.ThrowIfNull(page);
        // The owner may be null when the page is not hosted in a window. Show then opens the
        // dialog without an owner.
        var owner = Window.GetWindow(page);
        var outcome = Show(owner, request);
        // The purchase ids are handed over, and navigation happens, only when both conditions
        // hold: a hand-over happened and the owner is a UserWindow. Any other owner just receives
        // the outcome.
        if (outcome.HandedOver is { } handedOver && owner is UserWindow userWindow)
        {
            userWindow.PendingPaymentOrderId = handedOver.OrderId;
            userWindow.PurchasedPlanId = handedOver.PlanId;
            userWindow.NavigateTo(UserRoute.Purchases);
        }

        return outcome;
    }

    /// <summary>
    /// This is an async void event handler, so exceptions are caught here to keep them off the
    /// dispatcher. Refresh runs on both paths, so a failed start still shows the generic help.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            await windowModel.StartAsync();
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "payment_start_unexpected", "UI.Billing");
            helpOverride = Loc["PaymentUnknown"];
        }

        Refresh();
    }

    private async void OnContinueClick(object? sender, RoutedEventArgs e)
    {
        // The selected choice is recovered from the Tag that BuildChoices put on each radio
        // button. With nothing checked the click does nothing, which matches UpdateButtons
        // disabling Continue in that case.
        var choice = ChoicesPanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as PaymentChoice;
        if (choice is null)
        {
            return;
        }

        helpOverride = null;
        try
        {
            // On success no Refresh is called here; the redraw relies on the model's Changed
            // event.
            await windowModel.ChooseAsync(choice, PromoCodeBox.Text);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "payment_continue_unexpected", "UI.Billing");
            helpOverride = Loc["PaymentUnknown"];
            // Refresh is called explicitly so the override becomes visible even if the model
            // raised no Changed event.
            Refresh();
        }
    }

    private async void OnApplyPromoClick(object? sender, RoutedEventArgs e)
    {
        var choice = ChoicesPanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as PaymentChoice;
        if (choice is null)
        {
            return;
        }

        helpOverride = null;
        try
        {
            // The promo code is applied against the Spec of the currently checked choice, not
            // against an earlier selection.
            await windowModel.ApplyPromoAsync(PromoCodeBox.Text, choice.Spec);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "payment_apply_promo_unexpected", "UI.Billing");
            helpOverride = Loc["PaymentUnknown"];
            Refresh();
        }
    }

    private void OnPromoCodeChanged(object? sender, TextChangedEventArgs e)
    {
        // The placeholder shows only while the box is empty. The model is told about every edit,
        // including ones made by the user clearing the box.
        PromoPlaceholder.Visibility = Visible(string.IsNullOrEmpty(PromoCodeBox.Text));
        windowModel.PromoEdited();
    }

    private async void OnPayClick(object? sender, RoutedEventArgs e)
    {
        helpOverride = null;
        try
        {
            await windowModel.PayAsync();
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "payment_pay_unexpected", "UI.Billing");
            helpOverride = Loc["PaymentUnknown"];
            Refresh();
        }
    }

    /// <summary>
    /// Повторно открывает страницу оплаты; если она не открылась, показывает ссылку или подсказку без неё.
    /// </summary>
    private void OnReopenClick(object? sender, RoutedEventArgs e)
    {
        // Only the "till_not_opened" result produces feedback here; any other result leaves the
        // help line as Refresh last set it.
        var result = windowModel.Reopen();
        if (result.ErrorCode == "till_not_opened")
        {
            // The link text is used only when the returned URL passes the https check. Otherwise
            // the variant without a link is shown, so a non-https URL is never displayed.
            ShowHelp(PaymentUrlGuard.IsHttpsUrl(result.ConfirmationUrl)
                ? Loc.GetString("PaymentTillNotOpened", result.ConfirmationUrl ?? string.Empty)
                : Loc["PaymentTillNotOpenedNoLink"]);
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
        => Close();

    /// <summary>
    /// Refresh redraws everything from the model on each call. Panels are shown by step first, then
    /// step-specific texts, then the help line, the status text and the buttons.
    /// </summary>
    private void Refresh()
    {
        TitleText.Text = windowModel.Title;
        UpdateSteps();
        TariffPanel.Visibility = Visible(windowModel.Step == PaymentStep.Tariff);
        ReviewPanel.Visibility = Visible(windowModel.Step == PaymentStep.Review);
        PayingPanel.Visibility = Visible(windowModel.Step == PaymentStep.Paying);
        DonePanel.Visibility = Visible(windowModel.Step == PaymentStep.Done);
        // The text is filled whenever a promo code exists, but the next line shows it only after
        // the promo was applied and only at the Review or Paying step.
        PromoAppliedText.Text = windowModel.PromoCode is { } promo ? Loc.GetString("PaymentPromoApplied", promo) : string.Empty;
        PromoAppliedText.Visibility = Visible(windowModel.PromoApplied && windowModel.Step is PaymentStep.Review or PaymentStep.Paying);
        switch (windowModel.Step)
        {
            case PaymentStep.Tariff:
                BuildChoices();
                break;
            case PaymentStep.Review:
                ReviewSubtitleText.Text = windowModel.Subtitle;
                ReviewSubtitleText.Visibility = Visible(!string.IsNullOrEmpty(windowModel.Subtitle));
                // The amount stays blank when there is no Draft or its Amount is null.
                AmountText.Text = windowModel.Draft?.Amount is { } amount ? PaymentWindowModel.FormatAmount(amount, windowModel.Draft.Currency) : string.Empty;
                AmountChangedText.Visibility = Visible(windowModel.AmountChanged);
                RecurringText.Visibility = Visible(windowModel.IsRecurring);
                // The period line appears only for recurring payments whose period
                // SubscriptionPeriodText knows. An unknown period yields null and collapses the
                // line.
                var period = windowModel.IsRecurring ? SubscriptionPeriodText(windowModel.SubscriptionPeriod) : null;
                PeriodText.Text = period is null ? string.Empty : Loc[period];
                PeriodText.Visibility = Visible(period is not null);
                break;
            case PaymentStep.Paying:
                // Before any status arrives, the Paying step shows a generic pending title with
                // empty details.
                if (windowModel.LastStatus is { } status)
                {
                    PayingTitleText.Text = OrderStatusText.Title(status);
                    PayingDetailsText.Text = OrderStatusText.Details(status);
                }
                else
                {
                    PayingTitleText.Text = Loc["PaymentPendingTitle"];
                    PayingDetailsText.Text = string.Empty;
                }

                break;
            case PaymentStep.Done:
                ShowDone();
                break;
        }

        // Help priority: the local override, then the model's refusal, then the missing-till
        // notice during Paying; with none of these the line is hidden.
        if (helpOverride is not null)
        {
            ShowHelp(helpOverride);
        }
        else if (windowModel.Refusal is { } refusal)
        {
            ShowHelp(HelpText(refusal));
        }
        else if (windowModel.Step == PaymentStep.Paying && windowModel.TillNotOpened)
        {
            ShowHelp(Loc.GetString("PaymentTillNotOpened", windowModel.ConfirmationUrl ?? string.Empty));
        }
        else
        {
            HelpLine.Visibility = Visibility.Collapsed;
        }

        LegalAgreementsText.Visibility = Visible(windowModel.Step == PaymentStep.Review);
        // The missing-till branch is not counted here, so in the Problem step the status text is
        // hidden only by an override or a refusal.
        var hasHelp = helpOverride is not null || windowModel.Refusal is not null;
        StatusText.Text = windowModel.Step == PaymentStep.Review ? Loc["PaymentCheckingNow"] : Loc["PaymentUnavailableTitle"];
        // The status line appears while the model is busy, or at the Problem step when no help
        // text explains it. Its text is the checking message at Review and the unavailable title
        // otherwise.
        StatusText.Visibility = Visible(windowModel.IsBusy || (windowModel.Step == PaymentStep.Problem && !hasHelp));
        UpdateButtons();
    }

    /// <summary>
    /// Текст help-строки по причине отказа; для недоступного тарифа с сохранённой ценой в текст
    /// подставляется сумма из предпросмотра промо.
    /// </summary>
    private string HelpText(PaymentFlowResult refusal)
    {
        // Mapped codes win first. For the price key the text receives PromoPreview's BaseAmount,
        // so with no preview it is formatted as 0 with a null currency.
        var key = RefusalKey(refusal.ErrorCode);
        if (key is not null)
        {
            return key == "PaymentTariffUnavailablePrice"
                ? Loc.GetString(
                    key,
                    PaymentWindowModel.FormatAmount(windowModel.PromoPreview?.BaseAmount ?? 0m, windowModel.PromoPreview?.Currency))
                : Loc[key];
        }

        // Order-creation refusals with an unmapped code share one generic text rather than the
        // server message.
        if (refusal.Stage == PaymentFlowStage.CreateOrder)
        {
            return Loc["PaymentOfferGeneric"];
        }

        // Only codes that are neither mapped nor from order creation reach this point. The three
        // provider codes share the generic text; any other code shows the server's ErrorMessage,
        // or the generic text when that is null.
        string help = refusal.ErrorCode switch
        {
            "till_not_opened" => Loc["PaymentTillNotOpenedNoLink"],
            "refused_by_provider" or "provider_rejected" or "provider_unavailable"
                => Loc["PaymentUnknown"],
            _ => refusal.ErrorMessage ?? Loc["PaymentUnknown"]
        };
        return help;
    }

    /// <summary>
    /// Maps server error codes to localization keys. A null result means the code has no dedicated
    /// text, and HelpText falls through to its other rules.
    /// </summary>
    private static string? RefusalKey(string? errorCode) => errorCode switch
    {
        "tariff_unavailable" => "PaymentTariffUnavailableSide",
        "promo_invalid" => "PaymentPromoInvalid",
        "order_not_found" => "PaymentOrderNotFound",
        "order_access_denied" => "PaymentOrderAccessDenied",
        "entitlement_already_granted" => "PaymentEntitlementAlreadyGranted",
        "tariff_unavailable_price" => "PaymentTariffUnavailablePrice",
        _ => null
    };

    /// <summary>
    /// Ключ строки под суммой; null — модель незнакома, строка скрыта.
    /// </summary>
    private static string? SubscriptionPeriodText(string? period) => period switch
    {
        "extend_365_days" => "PaymentSubscriptionRenewing",
        "permanent" => "PaymentSubscriptionPermanent",
        _ => null
    };

    private void UpdateSteps()
    {
        // The tariff marker is hidden when the flow has no tariff step. The remaining markers are
        // always present, and only the current step's marker is highlighted.
        TariffStepText.Visibility = Visible(windowModel.HasTariffStep);
        MarkStep(TariffStepText, PaymentStep.Tariff);
        MarkStep(ReviewStepText, PaymentStep.Review);
        MarkStep(PayingStepText, PaymentStep.Paying);
        MarkStep(DoneStepText, PaymentStep.Done);
    }

    private void MarkStep(TextBlock step, PaymentStep value)
    {
        var active = windowModel.Step == value;
        // A resource reference rather than a fixed brush, so the marker follows later changes to
        // the named resource.
        step.SetResourceReference(TextBlock.ForegroundProperty, active ? "PaymentStepActiveBrush" : "PaymentStepMutedBrush");
        step.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void ShowDone()
    {
        // Completed or Failed results with a known status show that status. A Problem on an
        // already paid order also shows the order's status, and any other Problem shows the
        // model's problem texts. Everything else falls back to the generic "sent" title.
        if (windowModel.Result is PaymentResultKind.Completed or PaymentResultKind.Failed
            && windowModel.LastStatus is { } status)
        {
            DoneTitleText.Text = OrderStatusText.Title(status);
            DoneDetailsText.Text = OrderStatusText.Details(status);
        }
        else if (windowModel.Result == PaymentResultKind.Problem && windowModel.LastStatus is { } paidStatus && OrderStatusText.IsPaid(paidStatus))
        {
            // Провал только для не оплаченного заказа: сломанный возврат на оплаченном показывает
            // статус оплаченного заказа, а не «Платёж не прошёл».
            DoneTitleText.Text = OrderStatusText.Title(paidStatus);
            DoneDetailsText.Text = OrderStatusText.Details(paidStatus);
        }
        else if (windowModel.Result == PaymentResultKind.Problem && windowModel.Problem is { } problem)
        {
            DoneTitleText.Text = problem.Title;
            DoneDetailsText.Text = problem.Detail;
        }
        else
        {
            DoneTitleText.Text = Loc["PaymentSentTitle"];
            DoneDetailsText.Text = string.Empty;
        }

        MaintenanceText.Text = windowModel.MaintenanceOfferText ?? string.Empty;
        // The maintenance offer line is hidden whenever the model has no offer text.
        MaintenanceText.Visibility = Visible(windowModel.MaintenanceOfferText is not null);
    }

    private void BuildChoices()
    {
        if (choicesBuilt)
        {
            return;
        }

        // The flag is set before building, so the buttons are created at most once per dialog,
        // even if Choices changes later.
        choicesBuilt = true;
        var n = 0;
        foreach (var choice in windowModel.Choices)
        {
            var stack = new StackPanel();
            stack.Children.Add(Text(choice.Title, "PaymentChoiceTitleBrush", 14, FontWeights.SemiBold));
            stack.Children.Add(Text(choice.PriceText, "PaymentChoiceTitleBrush", 13, FontWeights.Normal));
            foreach (var feature in choice.Features)
            {
                stack.Children.Add(Text(feature, "PaymentChoiceDescriptionBrush", 12, FontWeights.Normal));
            }

            var radio = new RadioButton
            {
                GroupName = "PaymentTariff",
                Content = stack,
                Tag = choice,
                Margin = new Thickness(0, 0, 0, 10),
                IsChecked = windowModel.Choices.Count == 1 || ReferenceEquals(choice, windowModel.Preselected)
            };
            radio.SetResourceReference(Control.ForegroundProperty, "PaymentChoiceTitleBrush");
            // n++ is a post-increment, so ids run TariffChoice0, TariffChoice1 and so on, in
            // Choices order.
            AutomationProperties.SetAutomationId(radio, $"PaymentDialog.TariffChoice{n++}");
            // The Checked handler is attached after IsChecked was set in the initializer, so a
            // preselection does not call TariffChanged.
            radio.Checked += OnTariffChecked;
            ChoicesPanel.Children.Add(radio);
        }
    }

    private static TextBlock Text(string value, string foreground, double size, FontWeight weight)
    {
        var block = new TextBlock { Text = value, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, foreground);
        return block;
    }

    /// <summary>
    /// Besides Refresh, the consent and tariff handlers call this directly, so it must work from
    /// the model alone, without a full redraw.
    /// </summary>
    private void UpdateButtons()
    {
        var step = windowModel.Step;
        var busy = windowModel.IsBusy;
        var anyChecked = ChoicesPanel.Children.OfType<RadioButton>().Any(r => r.IsChecked == true);
        CloseButton.IsEnabled = !busy;
        ContinueButton.Visibility = Visible(step == PaymentStep.Tariff);
        ContinueButton.IsEnabled = anyChecked && !busy;
        // Пока идёт подтверждение покрытия, промо-код не применяется.
        ApplyPromoButton.IsEnabled = anyChecked && !busy && !windowModel.AskingCoverage;
        PayButton.Visibility = Visible(step == PaymentStep.Review);
        // Pay ignores IsBusy here and depends only on the model's CanPay.
        PayButton.IsEnabled = windowModel.CanPay;
        // Reopen appears only during Paying and only when the model holds a non-empty confirmation
        // URL.
        ReopenButton.Visibility = Visible(step == PaymentStep.Paying && !string.IsNullOrEmpty(windowModel.ConfirmationUrl));
        // Exactly one button per step is the default, so Enter triggers that step's main action:
        // Continue, then Pay, then Close.
        ContinueButton.IsDefault = step == PaymentStep.Tariff;
        PayButton.IsDefault = step == PaymentStep.Review;
        CloseButton.IsDefault = step == PaymentStep.Done;
    }

    private void ShowHelp(string message)
    {
        HelpLine.Text = message;
        HelpLine.Visibility = Visibility.Visible;
    }

    private void LocalizeLegalText()
    {
        ConsentPrefixRun.Text = Loc["PaymentPersonalDataConsent"];
        PersonalDataLinkRun.Text = Loc["PaymentPersonalDataPolicyLink"];
        ConsentSuffixRun.Text = Loc["PaymentSentenceEnd"];
        LegalPrefixRun.Text = Loc["PaymentLegalAgreementsPrefix"];
        OffersUseRun.Text = Loc["PaymentLegalAgreementsOffersUse"];
        LegalMiddleRun.Text = Loc["PaymentLegalAgreementsAnd"];
        BillingRulesRun.Text = Loc["PaymentLegalAgreementsBilling"];
        LegalSuffixRun.Text = Loc["PaymentSentenceEnd"];
        PersonalDataLink.NavigateUri = new Uri("https://docs.example/legal/personal-data");
        OffersUseLink.NavigateUri = new Uri("https://docs.example/legal/offer");
        BillingRulesLink.NavigateUri = new Uri("https://docs.example/legal/billing-rules");
    }

    private void OnConsentChanged(object? sender, RoutedEventArgs e)
    {
        // The consent lives on the model. Buttons are recomputed right away so Pay reflects CanPay
        // without waiting for a Changed event.
        windowModel.PersonalDataConsentGiven = ConsentCheckBox.IsChecked == true;
        UpdateButtons();
    }

    private void OnLegalLinkNavigate(object? sender, RequestNavigateEventArgs e)
    {
        var url = e.Uri.OriginalString;
        // Only https URLs are opened, through the shell's default handler. Anything else is
        // silently ignored.
        if (PaymentUrlGuard.IsHttpsUrl(url))
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure to start the browser is recorded and otherwise swallowed, leaving the
                // dialog usable.
                FailureFunnel.Record(ex, "payment_consent_link_failed", "UI.Billing");
            }
        }

        // The event is marked handled in every case, including ignored URLs and failed launches,
        // so it is not routed further.
        e.Handled = true;
    }

    private static Visibility Visible(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    private void OnModelChanged(object? sender, EventArgs e)
    {
        // Changed may arrive from a non-UI thread. Dispatcher.Invoke redraws synchronously on the
        // UI thread, while the UI thread itself redraws directly.
        if (Dispatcher.CheckAccess())
        {
            Refresh();
        }
        else
        {
            Dispatcher.Invoke(Refresh);
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // While the model is busy, every close attempt is cancelled, including the title-bar
        // close. This matches CloseButton being disabled in that state.
        if (windowModel.IsBusy)
        {
            e.Cancel = true;
            return;
        }

        // Close is called on the model once a close is allowed to proceed.
        windowModel.Close();
    }

    private void OnTariffChecked(object? sender, RoutedEventArgs e)
    {
        // The model is told of every tariff change made by the user, then the buttons are
        // recomputed, since the presence of a checked radio button enables Continue and Apply
        // promo.
        windowModel.TariffChanged();
        UpdateButtons();
    }
}
