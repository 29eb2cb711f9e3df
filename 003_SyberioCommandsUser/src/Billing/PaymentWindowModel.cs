using IxveLor.Contracts.Serialization;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.User.Commands;

namespace Syberio.Commands.User.Billing;

/// <summary>
/// The whole client payment conversation without any UI: tariff choice, promo code, draft review,
/// payment and the observation of the order until it ends. The payment window only renders this model.
/// </summary>
public sealed class PaymentWindowModel : IPaymentStatusView
{
    private readonly PaymentWindowRequest request;
    private readonly PaymentWindowSeams seams;
    private readonly List<string> refusalCodes = [];

    private CancellationTokenSource? watchCancellation;
    private bool closed;
    private bool handedOver;

    /// <summary>The client window; the service seams are mandatory.</summary>
    public PaymentWindowModel(PaymentWindowRequest request, PaymentWindowSeams seams)
    {
        this.request = request ?? throw new ArgumentNullException(nameof(request));
        this.seams = seams ?? throw new ArgumentNullException(nameof(seams));
        this.PersonalDataConsentGiven = request.PersonalDataConsentPreGiven;
    }

    // --- view state ---

    /// <summary>Raised after any user-visible change; the shell refreshes itself in it.</summary>
    public event EventHandler? Changed;

    /// <summary>Where the conversation stands; drives the shell's view selection.</summary>
    public PaymentStep Step { get; private set; }

    /// <summary>True while an operation is in flight — the shell disables the inputs.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>The selected tariff.</summary>
    public PaymentChoice? Choice { get; private set; }

    /// <summary>The current server draft; its Amount is set whenever it is reviewed.</summary>
    public PaymentFlowResult? Draft { get; private set; }

    /// <summary>The last refusal in the current operation.</summary>
    public PaymentFlowResult? Refusal { get; private set; }

    /// <summary>True while the coverage confirmation for a chosen tariff is being asked.</summary>
    public bool AskingCoverage { get; private set; }

    /// <summary>True when the amount changed between review and payment; the draft then holds the new amount.</summary>
    public bool AmountChanged { get; private set; }

    /// <summary>Every refusal code this window saw, in order; never user-visible text.</summary>
    public IReadOnlyList<string> RefusalCodes => this.refusalCodes;

    /// <summary>The payment page was not opened; the reopen button is the fallback.</summary>
    public bool TillNotOpened { get; private set; }

    /// <summary>Last order-status report.</summary>
    public PaymentOrderStatusResponse? LastStatus { get; private set; }

    /// <summary>The payment address to open again (the reopen button).</summary>
    public string? ConfirmationUrl { get; private set; }

    /// <summary>How the conversation ended.</summary>
    public PaymentResultKind Result { get; private set; }

    /// <summary>The terminal problem details.</summary>
    public (string? Title, string? Detail)? Problem { get; private set; }

    /// <summary>The paid product and plan for which maintenance is offered after a completed order.</summary>
    public (Guid ProductId, Guid PlanId)? MaintenanceOffer { get; private set; }

    /// <summary>The maintenance service title for the offer card.</summary>
    public string? MaintenanceOfferText { get; private set; }

    /// <summary>The offerable tariffs; empty means single-service mode.</summary>
    public IReadOnlyList<PaymentChoice> Choices => this.request.Choices;

    /// <summary>The tariff the table starts selected on.</summary>
    public PaymentChoice? Preselected => this.request.Preselected;

    /// <summary>The plan the client purchases — the selected tariff's, else the site's plan.</summary>
    public Guid? PurchasedPlanId => this.Choice?.Spec.PlanId ?? this.request.PurchasedPlanId;

    /// <summary>The window title.</summary>
    public string Title => this.request.Title;

    /// <summary>The second line: the selected tariff's name, else the site's service line, else null.</summary>
    public string? Subtitle => this.Choice?.Title ?? this.request.Subtitle;

    /// <summary>True when there is a table to review (tariffs mode).</summary>
    public bool HasTariffStep => this.request.Choices.Count > 0;

    /// <summary>True for the recurring order types (the consent notice applies).</summary>
    public bool IsRecurring => RecurringConsentNotice.AppliesTo(this.OrderType);

    /// <summary>The subscription period the order charges (null = one time).</summary>
    public string? SubscriptionPeriod => this.Choice?.Spec.SubscriptionPeriod ?? this.request.DraftOrder?.SubscriptionPeriod;

    /// <summary>The client form of an amount next to its currency; an empty currency falls back to the default one.</summary>
    public static string FormatAmount(decimal amount, string currency)
    {
        return PageHelpers.FormatCurrency(amount, string.IsNullOrEmpty(currency) ? ApiClientDefaults.Currency : currency, null);
    }

    /// <summary>The promo code attached to the current tariff, if any.</summary>
    public string? PromoCode { get; private set; }

    /// <summary>True while a promo code is attached — drives the "applied" mark.</summary>
    public bool PromoApplied { get; private set; }

    /// <summary>The server verdict on the last previewed promo code.</summary>
    public PaymentPromoPreviewResponse? PromoPreview { get; private set; }

    /// <summary>
    /// Attach or detach a promo code: an empty box detaches it, any other code is previewed against the
    /// order; a refused code is shown as a refusal and leaves nothing attached.
    /// </summary>
    public async Task ApplyPromoAsync(string? promoCode, PaymentOrderSpec order, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (this.Step != PaymentStep.Tariff)
        {
            throw new InvalidOperationException("Promo code is only editable on the tariff step");
        }

        // Calls that arrive while busy, while coverage is being asked, or after the window closed
        // are ignored instead of throwing.
        if (this.IsBusy || this.AskingCoverage || this.closed)
        {
            return;
        }

        string? trimmed = Normalize(promoCode);

        if (trimmed == null)
        {
            // Detach: forget the code AND the amounts preview.
            this.PromoCode = null;
            this.PromoApplied = false;
            // The preview is cleared too, so no amounts remain shown for a code that is no longer
            // attached.
            this.PromoPreview = null;
            this.Refusal = null;
            this.Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        await this.PreviewPromoAndRecordAsync(trimmed, order, ct);
    }

    /// <summary>The shell calls this when the promo text box changes — detaches an attached code.</summary>
    public void PromoEdited() => this.EnsureTariffsCurrent();

    /// <summary>The shell calls this when another tariff is picked — a promo never follows to another tariff.</summary>
    public void TariffChanged() => this.EnsureTariffsCurrent();

    /// <summary>Detaches the promo code, if any.</summary>
    private void EnsureTariffsCurrent()
    {
        // This returns without raising Changed when nothing is attached, so every keystroke does
        // not refresh the shell.
        if (!this.PromoApplied && this.PromoCode == null)
        {
            return;
        }

        this.PromoCode = null;
        this.PromoApplied = false;
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Previews a promo code against the order and records the verdict; false when it was refused.</summary>
    private async Task<bool> PreviewPromoAndRecordAsync(string trimmed, PaymentOrderSpec order, CancellationToken ct)
    {
        this.Refusal = null;
        this.SetBusy(true);

        PaymentPromoPreviewResponse preview;

        try
        {
            preview = await this.RequireFlow().PreviewPromoAsync(trimmed, order, ct);
        }
        finally
        {
            this.SetBusy(false);
        }

        this.PromoPreview = preview;
        // A refused code is never kept attached, so the next order creation goes out without it.
        this.PromoCode = preview.Valid ? trimmed : null;
        this.PromoApplied = preview.Valid;

        if (!preview.Valid)
        {
            this.Fail(new PaymentFlowResult
            {
                IsSuccess = false,
                ErrorCode = preview.ErrorCode,
                ErrorMessage = preview.ErrorMessage,
                Stage = PaymentFlowStage.PromoPreview,
            });

            return false;
        }

        this.Changed?.Invoke(this, EventArgs.Empty);

        return true;
    }

    /// <summary>Trims and upper-cases a promo code; a blank code means none.</summary>
    private static string? Normalize(string? code)
        => code?.Trim().ToUpperInvariant() is { Length: > 0 } normalized ? normalized : null;

    /// <summary>The created order's type — the tariff's own, or the site's.</summary>
    public string? OrderType => this.Choice?.Spec.Type ?? this.request.OrderType;

    /// <summary>The consent checkbox state; submit carries it with the payment. Pre-given sites start it checked.</summary>
    public bool PersonalDataConsentGiven { get; set; }

    /// <summary>False when the site pre-gave consent — the shell hides the checkbox line then.</summary>
    public bool ConsentCheckboxVisible => !this.request.PersonalDataConsentPreGiven;

    /// <summary>Pay is offered only on the review of a usable draft with nothing else in flight and consent given.</summary>
    public bool CanPay => this.Step == PaymentStep.Review && this.Draft is { IsSuccess: true, Amount: not null } && !this.IsBusy && this.PersonalDataConsentGiven;

    // --- operations ---

    /// <summary>
    /// Entry: a confirmed payment is reopened; tariffs mode waits at the tariff step; single-service mode
    /// creates the site's order at once. A refused creation leaves the step unchanged with Refusal set.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        PaymentFlowResult? pending = this.request.ConfirmedPayment;

        if (pending is not null)
        {
            // A confirmed payment skips the tariff and review steps; the draft is set first
            // because the watch reads the order from it.
            this.Draft = pending;
            await this.OpenedAsync(this.RequireFlow().OpenStartedPayment(pending.OrderId, pending.ConfirmationUrl));

            return;
        }

        if (this.request.Choices.Count > 0)
        {
            this.SetStep(PaymentStep.Tariff);
            return;
        }

        PaymentOrderSpec? order = this.request.DraftOrder;

        if (order is not null)
        {
            await this.ExecuteTariffOperationAsync(token => this.RequireFlow().CreateOrderAsync(order, token), ct);
            return;
        }

        // Single-service mode needs either DraftOrder or CreateDraftAsync; with neither it throws.
        await this.ExecuteTariffOperationAsync(this.request.CreateDraftAsync ?? throw new InvalidOperationException("The payment window was opened without an order to create"), ct);
    }

    /// <summary>
    /// Chooses a tariff: a tariff other than the one whose coverage was already asked about needs the
    /// user's confirmation first; a typed promo code is previewed, then the order is created with it.
    /// </summary>
    public async Task ChooseAsync(PaymentChoice choice, string? promoCode = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(choice);

        if (this.Step != PaymentStep.Tariff)
        {
            throw new InvalidOperationException("A tariff can be chosen only on the tariff step");
        }

        if (this.IsBusy || this.AskingCoverage)
        {
            return;
        }

        // Only a plan different from the one already asked about needs confirmation; a null
        // CoverageAskedPlanId therefore asks on every plan.
        if (choice.Spec.PlanId != this.request.CoverageAskedPlanId)
        {
            this.AskingCoverage = true;

            bool confirmed;

            try
            {
                // The seam is dereferenced with the null-forgiving operator, so
                // ConfirmCoverageAsync must be supplied whenever the tariffs can include a plan
                // other than CoverageAskedPlanId.
                confirmed = await this.seams.ConfirmCoverageAsync!(choice);
            }
            finally
            {
                // Cleared in finally so that a throwing or cancelled confirmation cannot leave
                // ApplyPromoAsync and ChooseAsync ignoring every later call.
                this.AskingCoverage = false;
            }

            // The window may have closed while the confirmation was up.
            if (this.closed)
            {
                return;
            }

            if (!confirmed)
            {
                this.Changed?.Invoke(this, EventArgs.Empty);
                return;
            }
        }

        this.Choice = choice;

        string? promo = Normalize(promoCode);

        if (promo == null)
        {
            this.PromoCode = null;
            this.PromoApplied = false;
        }
        else if (!await this.PreviewPromoAndRecordAsync(promo, choice.Spec, ct))
        {
            // The refused preview has already recorded the refusal and cleared PromoCode, and no
            // order is created, so the step stays on Tariff.
            return;  // refusal shown, promo detached
        }

        // The order spec is copied with the promo code attached, which is null when the box was
        // empty; the caller's spec is left unchanged.
        await this.ExecuteTariffOperationAsync(token => this.RequireFlow().CreateOrderAsync(choice.Spec.WithPromoCode(this.PromoCode), token), ct);

        // Only a creation that leaves no draft and carries a refusal code starting with "Promo"
        // detaches the code; other refusals keep the promo attached so a retry sends it again.
        if (this.Draft is null && this.Refusal?.ErrorCode?.StartsWith("Promo", StringComparison.Ordinal) == true)
        {
            // The server refused the promo code: it is no longer attached.
            this.EnsureTariffsCurrent();
        }
    }

    /// <summary>
    /// Pays the reviewed draft with the consent. Success opens the payment page and the conversation
    /// waits for the order's outcome. A changed amount updates the draft for the user to confirm;
    /// other refusals are shown via Refusal.
    /// </summary>
    public async Task PayAsync(CancellationToken ct = default)
    {
        if (this.Step != PaymentStep.Review || this.Draft is not { IsSuccess: true } draft || draft.Amount is not { } amount)
        {
            throw new InvalidOperationException("Pay needs a successful draft on the review step");
        }

        // With no consent or an operation in flight, Pay returns silently, which matches what
        // CanPay already reports.
        if (this.IsBusy || !this.PersonalDataConsentGiven)
        {
            return;
        }

        this.Refusal = null;
        this.AmountChanged = false;
        this.SetBusy(true);

        PaymentFlowResult outcome;

        try
        {
            // A draft that already has a payment address is reopened instead of paid again, so a
            // second Pay never starts a second charge on the server.
            if (draft.ConfirmationUrl is { Length: > 0 } address)
            {
                outcome = this.RequireFlow().OpenStartedPayment(draft.OrderId, address);
            }
            else
            {
                outcome = await this.RequireFlow().PayAsync(draft.OrderId, amount, this.PersonalDataConsentGiven, ct);
            }
        }
        finally
        {
            this.SetBusy(false);
        }

        if (!outcome.IsSuccess)
        {
            // An amount-changed refusal is not recorded as a refusal: the draft takes the server's
            // amount, for example 990 becoming 1090, and the next Pay sends 1090.
            if (outcome.ErrorCode == ApiClientDefaults.RefusalAmountChanged && outcome.Amount is { } fresh)
            {
                // The draft now names the current amount; paying again charges exactly it.
                this.Draft.Amount = fresh;
                // A missing currency in the refusal keeps the draft's currency.
                this.Draft.Currency = outcome.Currency ?? this.Draft.Currency;
                this.AmountChanged = true;
            }
            else
            {
                this.Fail(outcome);
            }

            this.Changed?.Invoke(this, EventArgs.Empty);

            return;
        }

        await this.OpenedAsync(outcome);
    }

    /// <summary>Opens the payment address of the draft in flight again.</summary>
    public PaymentFlowResult Reopen()
    {
        if (this.Step != PaymentStep.Paying || this.Draft is null)
        {
            throw new InvalidOperationException("Reopen needs a draft in flight");
        }

        return this.RequireFlow().OpenStartedPayment(this.Draft.OrderId, this.ConfirmationUrl);
    }

    /// <summary>The shell calls this once its window is down: cancels the watch and hands an unfinished order over to the purchases.</summary>
    public void Close()
    {
        this.closed = true;

        PaymentFlowResult? draft = this.Draft;

        // Nothing was created, so there is nothing to hand over.
        if (draft is null)
        {
            return;
        }

        // Once the watch has ended, handedOver is true and a Paying step is no longer handed over;
        // only an unended watch or a failed or problem result goes to the purchases.
        bool leavingInFlight = this.Step == PaymentStep.Paying && !this.handedOver;
        bool leavingFailed = this.Step == PaymentStep.Done && (this.Result == PaymentResultKind.Failed || this.Result == PaymentResultKind.Problem);

        if (leavingInFlight || leavingFailed)
        {
            // Cancelling first stops the watcher before the wait is ended and the order is handed
            // over, so the watcher does not keep reporting into a closed window.
            this.watchCancellation?.Cancel();
            PaymentWaits.End(draft.OrderId);
            this.seams.HandOverToPurchases(draft.OrderId, this.PurchasedPlanId);
        }
    }

    // --- IPaymentStatusView ---

    /// <inheritdoc />
    void IPaymentStatusView.ShowOrderStatus(PaymentOrderStatusResponse result)
    {
        this.LastStatus = result;
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    void IPaymentStatusView.ShowConfirmationUrl(string url)
    {
        // An empty address never replaces the last known one, so the reopen button keeps working.
        if (!string.IsNullOrEmpty(url))
        {
            this.ConfirmationUrl = url;
        }
    }

    /// <inheritdoc />
    void IPaymentStatusView.ShowTerminalProblem(string? title, string? detail) => this.Problem = (title, detail);

    // --- logic ---

    /// <summary>The payment page's opening result: success starts the observation, else a refusal.</summary>
    private async Task OpenedAsync(PaymentFlowResult outcome)
    {
        if (!outcome.IsSuccess)
        {
            this.Fail(outcome);

            return;
        }

        this.ConfirmationUrl = outcome.ConfirmationUrl;

        // An unopened page whose address is not HTTPS is never kept for reopening.
        if (outcome.ErrorCode == ApiClientDefaults.RefusalTillNotOpened && !PaymentUrlGuard.IsHttpsUrl(outcome.ConfirmationUrl))
        {
            this.ConfirmationUrl = null;
            this.Fail(outcome);
            return;
        }

        this.TillNotOpened = outcome.ErrorCode == ApiClientDefaults.RefusalTillNotOpened;

        // Closing while the page request was in flight skipped the hand-over in Close when no
        // draft was set yet, so it is done here and no watch starts.
        if (this.closed)
        {
            // The user closed while the request was in flight: the order goes to the purchases.
            this.seams.HandOverToPurchases(outcome.OrderId, this.PurchasedPlanId);

            return;
        }

        this.SetStep(PaymentStep.Paying);

        await this.WatchUntilTerminalAsync();
    }

    /// <summary>
    /// Follows the order until a terminal report, then classifies the result; a completed order may
    /// bring the maintenance offer.
    /// </summary>
    private async Task WatchUntilTerminalAsync()
    {
        CancellationTokenSource cts = this.seams.CreatePollingCts();
        this.watchCancellation = cts;

        PaymentStatusWatcher watcher = this.seams.CreateWatcher();
        // A draft is always set before the page is opened, both by StartAsync and by a review.
        Guid orderId = this.Draft!.OrderId;

        PaymentWaits.Begin(orderId);

        try
        {
            await watcher.WatchAsync(orderId, this.PurchasedPlanId, this, cts);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not recorded; any other failure keeps a problem the watcher already
            // reported, otherwise it uses the exception's type name and message.
            FailureFunnel.Record(ex, "paymentWindow.cs", "9");

            (string? Title, string? Detail)? problem = this.Problem;

            (string? Title, string? Detail) carried = problem ?? (ex.GetType().Name, ex.Message);

            this.Problem = carried;
        }
        finally
        {
            PaymentWaits.End(orderId);
            this.watchCancellation = null;
            cts.Dispose();
        }

        // Set even on failure or cancellation, so a later Close does not hand over an order whose
        // watch already finished.
        this.handedOver = true;

        if (this.closed)
        {
            return;
        }

        string? status = this.LastStatus?.Status;

        // Status names are compared in PascalCase; an unknown or missing status counts as Problem
        // when problem details exist and as Failed otherwise.
        this.Result = (status != null ? EnumWireFormat.PascalCase(status) : null) switch
        {
            "Completed" => PaymentResultKind.Completed,
            "Cancel" or "Cancelled" or "NotPaid" or "DraftIsOver" or "ConfirmationIsOver" => PaymentResultKind.NotPaid,
            _ => this.Problem is not null ? PaymentResultKind.Problem : PaymentResultKind.Failed,
        };

        // The offer needs both the paid product from the last report and a known plan; a missing
        // one means no offer.
        if (this.Result == PaymentResultKind.Completed && this.LastStatus?.ProductId is { } paidProductId && this.PurchasedPlanId is { } paidPlanId)
        {
            this.MaintenanceOffer = (paidProductId, paidPlanId);

            try
            {
                this.MaintenanceOfferText = await this.seams.DescribeMaintenanceOfferAsync(paidProductId, paidPlanId);
            }
            catch (Exception ex)
            {
                // A failed title load leaves the offer without its text.
                FailureFunnel.Record(ex, "paymentWindow.cs", "9");
            }
        }

        this.SetStep(PaymentStep.Done);
    }

    /// <summary>Runs an order creation: busy while it runs; a usable draft moves to the review, anything else is a refusal.</summary>
    private async Task ExecuteTariffOperationAsync(Func<CancellationToken, Task<PaymentFlowResult>> operation, CancellationToken ct)
    {
        this.Refusal = null;
        this.SetBusy(true);

        PaymentFlowResult outcome;

        try
        {
            outcome = await operation(ct);
        }
        finally
        {
            this.SetBusy(false);
        }

        // A success without an amount is treated as a refusal, because Pay needs an amount to
        // send.
        if (!outcome.IsSuccess || outcome.Amount is null)
        {
            this.Fail(outcome);

            return;
        }

        this.Draft = outcome;
        this.SetStep(PaymentStep.Review);
    }

    /// <summary>Marks a refused operation: the refusal shows, the code list records it.</summary>
    private void Fail(PaymentFlowResult outcome)
    {
        this.Refusal = outcome;

        // Refusals without a code are shown but not recorded in RefusalCodes.
        if (!string.IsNullOrEmpty(outcome.ErrorCode))
        {
            this.refusalCodes.Add(outcome.ErrorCode);
        }

        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Returns the flow seam, throws clearly without it.</summary>
    private IPaymentFlowService RequireFlow()
    {
        return this.seams.Flow ?? throw new InvalidOperationException("The payment window was opened without its flow seam");
    }

    private void SetBusy(bool value)
    {
        this.IsBusy = value;
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    private void SetStep(PaymentStep step)
    {
        this.Step = step;
        this.Changed?.Invoke(this, EventArgs.Empty);
    }
}
