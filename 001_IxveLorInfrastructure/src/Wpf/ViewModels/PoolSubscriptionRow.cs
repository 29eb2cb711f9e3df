/*
 * Represents one pool subscription in an admin list and drives its cancel-at-period-end action.
 * The constructor copies a list item into read-only properties, maps its status string to an enum
 * once, and wires CancelCommand to ExecuteCancelAsync, guarded by CanCancel. Running the command
 * asks the caller-supplied reason provider for text, checks its trimmed length, then calls
 * CancelAsync, which calls the API client and stores the result in CancelAtPeriodEnd and
 * LastOutcome. The command then reports through the showError or showSuccess callbacks, and
 * IsCanceling holds CanCancel false while the request runs.
 */
using System;
using System.Windows.Input;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Mvvm;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// Row projection of <see cref="AdminPoolSubscriptionListItem"/> with status
/// classification and the supervised cancel-on-period-end action.
/// </summary>
public sealed class PoolSubscriptionRow : ViewModelBase
{
    /// <summary>
    /// Bounds apply to the trimmed reason, so "  ok  " becomes "ok" with length 2 and is rejected
    /// before any API call.
    /// </summary>
    public const int ReasonMinLength = 3;
    public const int ReasonMaxLength = 512;

    private readonly AdminPoolApiClient _apiClient;
    /// <summary>
    /// Receives this row so the prompt can refer to it; returning null means the user dismissed the
    /// prompt and nothing happens.
    /// </summary>
    private readonly Func<PoolSubscriptionRow, string?> _reasonProvider;
    private readonly Action<string> _showError;
    private readonly Action<string> _showSuccess;
    /// <summary>
    /// Fixed at construction; it gates CanCancel and decides whether CancelDisabledReason is null.
    /// </summary>
    private readonly bool _isSuperAdmin;
    private bool _isCanceling;
    private string? _errorMessage;

    public PoolSubscriptionRow(
        AdminPoolSubscriptionListItem item,
        AdminPoolApiClient apiClient,
        string? accountDisplayName,
        bool isSuperAdmin,
        Func<PoolSubscriptionRow, string?> reasonProvider,
        Action<string> showError,
        Action<string> showSuccess)
    {
        ArgumentNullException.ThrowIfNull(item);
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _isSuperAdmin = isSuperAdmin;
        _reasonProvider = reasonProvider ?? throw new ArgumentNullException(nameof(reasonProvider));
        _showError = showError ?? throw new ArgumentNullException(nameof(showError));
        _showSuccess = showSuccess ?? throw new ArgumentNullException(nameof(showSuccess));

        SubscriptionId = item.SubscriptionId;
        AccountId = item.AccountId;
        AccountDisplayName = accountDisplayName;
        PoolId = item.PoolId;
        RawStatus = item.Status;
        // Classified once here; Status never changes afterwards, even after a successful cancel.
        Status = ClassifyStatus(item.Status);
        PlanTier = item.PlanTier;
        Period = item.Period;
        CurrentPeriodEnd = item.CurrentPeriodEnd;
        CancelAtPeriodEnd = item.CancelAtPeriodEnd;

        // The command can run only while CanCancel is true.
        CancelCommand = new AsyncRelayCommand(ExecuteCancelAsync, CanExecuteCancel);
    }

    public ICommand CancelCommand { get; }

    public Guid SubscriptionId { get; }

    public Guid AccountId { get; }

    public string? AccountDisplayName { get; }

    /// <summary>
    /// A null, empty or whitespace-only display name falls back to the account Guid text.
    /// </summary>
    public string AccountDisplayText => !string.IsNullOrWhiteSpace(AccountDisplayName)
        ? AccountDisplayName!
        : AccountId.ToString();

    public Guid PoolId { get; }

    public string RawStatus { get; }

    public PoolSubscriptionRowStatus Status { get; }

    public string PlanTier { get; }

    public string Period { get; }

    public DateTime CurrentPeriodEnd { get; }

    /// <summary>Moscow calendar date of the period end.</summary>
    public string CurrentPeriodEndText => SubscriptionDates.MoscowDate(CurrentPeriodEnd);

    private bool _cancelAtPeriodEnd;

    public bool CancelAtPeriodEnd
    {
        get => _cancelAtPeriodEnd;
        // A change raises notifications for CanCancel and StatusTone as well as for this property.
        private set => SetProperty(ref _cancelAtPeriodEnd, value, NotifyCancelStateChanged);
    }

    public bool IsCanceling
    {
        get => _isCanceling;
        // Raises a CanCancel notification, so bindings see the action disabled while a request
        // runs and enabled again afterwards.
        private set => SetProperty(ref _isCanceling, value, NotifyCanCancelChanged);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>
    /// Canceled and Expired rows can never be canceled again; Unknown, Active, PastDue,
    /// InGracePeriod and Trialing rows can, if the user is a super admin.
    /// </summary>
    public bool CanCancel => _isSuperAdmin
                             && !IsCanceling
                             && Status is not PoolSubscriptionRowStatus.Canceled
                                     and not PoolSubscriptionRowStatus.Expired;

    /// <summary>
    /// Gives a reason only for missing super-admin rights; a row disabled by status or an active
    /// request still returns null here.
    /// </summary>
    public string? CancelDisabledReason => _isSuperAdmin
        ? null
        : LocalizationService.Instance["admin_pool_cancel_requires_superadmin"];

    /// <summary>
    /// Unrecognised statuses show their raw server string, so "paused" is displayed as "paused"
    /// rather than a localized label.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        PoolSubscriptionRowStatus.Active => LocalizationService.Instance["subscription_status_active"],
        PoolSubscriptionRowStatus.PastDue => LocalizationService.Instance["subscription_status_past_due"],
        PoolSubscriptionRowStatus.InGracePeriod => LocalizationService.Instance["subscription_status_grace"],
        PoolSubscriptionRowStatus.Canceled => LocalizationService.Instance["subscription_status_canceled"],
        PoolSubscriptionRowStatus.Expired => LocalizationService.Instance["subscription_status_expired"],
        PoolSubscriptionRowStatus.Trialing => LocalizationService.Instance["subscription_status_trialing"],
        _ => RawStatus
    };

    /// <summary>Visual tone key — the view maps it to a badge color; text alone carries meaning.</summary>
    public string StatusTone => Status switch
    {
        PoolSubscriptionRowStatus.Active => "success",
        PoolSubscriptionRowStatus.Trialing => "info",
        PoolSubscriptionRowStatus.PastDue => "warning",
        PoolSubscriptionRowStatus.InGracePeriod => "warning",
        PoolSubscriptionRowStatus.Expired => "danger",
        _ => "neutral"
    };

    private async System.Threading.Tasks.Task ExecuteCancelAsync()
    {
        // A null result means the user aborted, so no error is shown.
        var reason = _reasonProvider(this);
        if (reason is null)
        {
            return;
        }

        var normalized = reason.Trim();
        // Uses the inclusive range 3 to 512 and formats both bounds into the localized message.
        if (normalized.Length < ReasonMinLength || normalized.Length > ReasonMaxLength)
        {
            _showError(string.Format(LocalizationService.Instance["admin_pool_cancel_reason_length"], ReasonMinLength, ReasonMaxLength));
            return;
        }

        // The reason reaching here is non-empty after trimming, so the whitespace check in
        // CancelAsync does not fire on this path.
        var ok = await CancelAsync(normalized);
        if (!ok)
        {
            // Prefers the message CancelAsync stored, and otherwise uses the generic failure text.
            _showError(ErrorMessage ?? LocalizationService.Instance["error_action_failed"]);
            return;
        }

        // Any outcome other than AlreadyScheduled, including Unknown, gets the plain success
        // message; both messages show the period end converted by SubscriptionDates.
        var message = LastOutcome == PoolSubscriptionCancelOutcome.AlreadyScheduled
            ? string.Format(LocalizationService.Instance["admin_pool_cancel_already_scheduled"], SubscriptionDates.ToMoscow(CurrentPeriodEnd), SubscriptionDates.MoscowMark)
            : string.Format(LocalizationService.Instance["admin_pool_cancel_success"], SubscriptionDates.ToMoscow(CurrentPeriodEnd), SubscriptionDates.MoscowMark);

        _showSuccess(message);
    }

    /// <summary>Issues the cancel-on-period-end call (the view owns the confirm + reason prompt).</summary>
    public async System.Threading.Tasks.Task<bool> CancelAsync(string reason)
    {
        // Returns false without setting ErrorMessage, so callers must supply their own text for
        // this case.
        if (string.IsNullOrWhiteSpace(reason))
        {
            return false;
        }

        // Clears any earlier error before the request so a stale message is not reported after
        // this attempt.
        IsCanceling = true;
        ErrorMessage = null;
        try
        {
            var response = await _apiClient.CancelSubscriptionAsync(PoolId, AccountId, reason);
            // A success flag without data counts as failure, so CancelAtPeriodEnd and LastOutcome
            // keep their previous values.
            if (!response.IsSuccess || response.Data is null)
            {
                ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance["error_action_failed"];
                return false;
            }

            // Takes the server's flag rather than assuming true.
            CancelAtPeriodEnd = response.Data.CancelAtPeriodEnd;
            LastOutcome = ClassifyOutcome(response.Data.Outcome);
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions are recorded and turned into ErrorMessage, so the caller sees false
            // instead of an exception.
            FailureFunnel.Record(ex, "PoolSubscriptionRow", "CancelAsync");
            ErrorMessage = string.Format(LocalizationService.Instance["error_generic"], ex.Message);
            return false;
        }
        finally
        {
            // Runs on every path, including exceptions, so the row never stays stuck in the
            // canceling state.
            IsCanceling = false;
        }
    }

    /// <summary>
    /// Holds the outcome of the most recent successful call; a failed call leaves it unchanged.
    /// </summary>
    public PoolSubscriptionCancelOutcome LastOutcome { get; private set; } = PoolSubscriptionCancelOutcome.Unknown;

    /// <summary>
    /// Matching is exact and case-sensitive, so "Active" or null map to Unknown.
    /// </summary>
    private static PoolSubscriptionRowStatus ClassifyStatus(string? status) => status switch
    {
        "active" => PoolSubscriptionRowStatus.Active,
        "past_due" => PoolSubscriptionRowStatus.PastDue,
        "grace_period" => PoolSubscriptionRowStatus.InGracePeriod,
        "canceled" => PoolSubscriptionRowStatus.Canceled,
        "expired" => PoolSubscriptionRowStatus.Expired,
        "trialing" => PoolSubscriptionRowStatus.Trialing,
        _ => PoolSubscriptionRowStatus.Unknown
    };

    /// <summary>
    /// Null or unrecognised outcome strings map to Unknown.
    /// </summary>
    private static PoolSubscriptionCancelOutcome ClassifyOutcome(string? outcome) => outcome switch
    {
        "canceled_at_period_end" => PoolSubscriptionCancelOutcome.ScheduledAtPeriodEnd,
        "already_cancel_at_period_end" => PoolSubscriptionCancelOutcome.AlreadyScheduled,
        _ => PoolSubscriptionCancelOutcome.Unknown
    };

    private bool CanExecuteCancel() => CanCancel;

    /// <summary>
    /// Neither CanCancel nor StatusTone reads CancelAtPeriodEnd; both depend only on Status,
    /// IsCanceling and the super-admin flag.
    /// </summary>
    private void NotifyCancelStateChanged()
    {
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(StatusTone));
    }

    private void NotifyCanCancelChanged()
    {
        OnPropertyChanged(nameof(CanCancel));
    }
}
