using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Mvvm;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// Email confirmation flow after login and registration.
/// Reads AuthApiClient.CurrentUser.EmailConfirmed for the initial state, confirms the
/// entered code and resends the confirmation email with a cooldown.
/// </summary>
public sealed class EmailConfirmationViewModel : ViewModelBase
{
   private readonly AuthApiClient _auth;
   // Clock seam for the resend cooldown.
   private readonly Func<DateTimeOffset> _clock;
   private string _code = string.Empty;
   private string? _statusText;
   private bool _statusIsError;
   private bool _isBusy;
   private bool _isResending;
   private bool _isConfirmed;
   private DateTimeOffset? _cooldownExpiresAt;

   private static LocalizationService Loc => LocalizationService.Instance;

   public EmailConfirmationViewModel(AuthApiClient auth)
      : this(auth, () => DateTimeOffset.UtcNow)
   {
   }

   /// <summary>
   /// Testable overload — the clock is a Func so the cooldown is deterministic in tests.
   /// </summary>
   public EmailConfirmationViewModel(AuthApiClient auth, Func<DateTimeOffset> clock)
   {
      _auth = auth ?? throw new ArgumentNullException(nameof(auth));
      _clock = clock ?? throw new ArgumentNullException(nameof(clock));
      // A missing user counts as unconfirmed. The banner still stays hidden, because
      // IsBannerVisible also requires a user.
      _isConfirmed = auth.CurrentUser?.EmailConfirmed ?? false;
   }

   public string Code
   {
      get => _code;
      set
      {
         if (SetProperty(ref _code, value))
         {
            OnPropertyChanged(nameof(CanConfirm)); // enables Confirm button while # typed
         }
      }
   }

   // ── Status: success and error strings both land here. ──
   public string? StatusText
   {
      get => _statusText;
      private set
      {
         if (SetProperty(ref _statusText, value))
         {
            OnPropertyChanged(nameof(HasStatus));
         }
      }
   }

   /// <summary>
   /// True if <see cref="StatusText"/> contains an error message,
   /// false if it's informational/successful info.
   /// </summary>
   public bool StatusIsError
   {
      get => _statusIsError;
      private set => SetProperty(ref _statusIsError, value);
   }

   public bool HasStatus => !string.IsNullOrEmpty(StatusText);

   public bool IsBusy
   {
      get => _isBusy;
      private set
      {
         if (SetProperty(ref _isBusy, value))
         {
            OnPropertyChanged(nameof(CanConfirm));
            OnPropertyChanged(nameof(CanResend));
         }
      }
   }

   public bool IsConfirmed
   {
      get => _isConfirmed;
      private set
      {
         if (SetProperty(ref _isConfirmed, value))
         {
            OnPropertyChanged(nameof(IsBannerVisible));
         }
      }
   }

   // WHY TWO FLAGS: IsBusy is the confirm gate and Resend reads it via CanResend.
   // The Resend button label changes only on its own press, not while a confirm
   // is in flight, so resending has its own flag.
   public bool IsResending
   {
      get => _isResending;
      private set
      {
         if (SetProperty(ref _isResending, value))
         {
            OnPropertyChanged(nameof(CanResend));
            OnPropertyChanged(nameof(ResendButtonText));
         }
      }
   }

   /// <summary>
   /// Resend button label: sending, a countdown while the cooldown runs, or idle.
   /// </summary>
   public string ResendButtonText
   {
      get
      {
         if (IsResending)
         {
            return Loc["EmailConfirmationViewModel.ResendButton.Sending"];
         }

         var remaining = ResendCooldownRemaining;
         return remaining > TimeSpan.Zero
            ? string.Format(Loc["EmailConfirmationViewModel.ResendButton.Cooldown"], FormatSeconds(remaining))
            : Loc["EmailConfirmationViewModel.ResendButton.Idle"];
      }
   }

   public bool IsBannerVisible => !IsConfirmed && _auth.CurrentUser is not null;

   public bool CanConfirm => !IsBusy && !string.IsNullOrWhiteSpace(Code);

   /// <summary>
   /// Confirm button label — localised through <see cref="LocalizationService"/>.
   /// </summary>
   public string ConfirmButtonText => IsBusy
      ? Loc["EmailConfirmationViewModel.ConfirmButton.Confirming"]
      : Loc["EmailConfirmationViewModel.ConfirmButton.Idle"];

   public bool CanResend => !IsBusy && !IsResending && ResendCooldownRemaining <= TimeSpan.Zero;

   public TimeSpan ResendCooldownRemaining
   {
      get
      {
         // With no cooldown ever armed, resend is allowed immediately.
         if (_cooldownExpiresAt is not { } expires)
         {
            return TimeSpan.Zero;
         }

         // Computed on each read from the injected clock, so the value only changes in the UI when
         // something raises the notification, as TickResendCooldown does. Example: expiry 12:00:30
         // read at 12:00:18 gives 12 s; past expiry it clamps to zero.
         var remaining = expires - _clock();
         return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
      }
   }

   /// <summary>
   /// Called by the view timer. The VM is kept timer-blind so tests can inject clock
   /// fakes and the button label updates from the current cooldown.
   /// </summary>
   public void TickResendCooldown()
   {
      OnPropertyChanged(nameof(ResendCooldownRemaining));
      OnPropertyChanged(nameof(CanResend)); // extinguishes the button at zero
      OnPropertyChanged(nameof(ResendButtonText)); // label countdown
   }

   /// <summary>
   /// Resend the confirmation email. A rate-limited reply arms the countdown with the
   /// server-provided Retry-After.
   /// </summary>
   public async Task ResendAsync(CancellationToken ct = default)
   {
      if (!CanResend)
      {
         return;
      }

      // Raising this flag blocks a second resend through CanResend while the first is still
      // awaiting a reply.
      IsResending = true;
      // Clears the previous message so an old error is not shown during the new attempt.
      StatusText = null;

      try
      {
         var result = await _auth.ResendConfirmationEmailAsync(ct).ConfigureAwait(false);

         StatusIsError = !result.IsSuccess;

         // The countdown is armed only when the failure carries a RetryAfter. Any other failure
         // leaves the previous expiry in place and shows an error message without a countdown.
         if (result is { IsSuccess: false, RetryAfter: { } retryAfter })
         {
            // Anchored to the clock at reply time. Example: now 10:00:00 with Retry-After 30 s
            // gives an expiry of 10:00:30.
            _cooldownExpiresAt = _clock() + retryAfter;
            StatusText = string.Format(Loc["EmailConfirmationViewModel.Status.RateLimited"], FormatSeconds(retryAfter));
         }
         else
         {
            StatusText = result.IsSuccess
               ? Loc["EmailConfirmationViewModel.Status.ResendSuccess"]
               : string.IsNullOrWhiteSpace(result.ErrorMessage)
                  ? Loc["EmailConfirmationViewModel.Status.ResendFailure"]
                  : result.ErrorMessage;
         }
      }
      catch (Exception ex)
      {
         FailureFunnel.Record(ex, "EmailConfirmationViewModel.Resend", nameof(EmailConfirmationViewModel));
         StatusIsError = true;
         StatusText = Loc["EmailConfirmationViewModel.Status.ResendFailure"];
      }
      finally
      {
         // IsResending is cleared before the tick so that CanResend and the label are re-evaluated
         // against the freshly armed cooldown rather than the "sending" state.
         IsResending = false;
         TickResendCooldown();
      }
   }

   /// <summary>
   /// Confirm the email with the entered code. On success IsConfirmed flips and
   /// Code clears.
   /// </summary>
   public async Task ConfirmAsync(CancellationToken ct = default)
   {
      if (!CanConfirm)
      {
         return;
      }

      IsBusy = true;
      // The IsBusy setter does not notify ConfirmButtonText, so the label must be raised here and
      // again in finally.
      OnPropertyChanged(nameof(ConfirmButtonText));
      StatusText = null;

      try
      {
         // Surrounding whitespace is dropped before sending. CanConfirm already rejects a code
         // made only of whitespace.
         var result = await _auth.ConfirmEmailAsync(Code.Trim(), ct).ConfigureAwait(false);
         if (result.IsSuccess)
         {
            StatusIsError = false;
            StatusText = Loc["EmailConfirmationViewModel.Status.ConfirmSuccess"];
            // Set before Code is cleared. Clearing Code drops CanConfirm, and at that point the
            // banner has already been hidden.
            IsConfirmed = true;
            Code = string.Empty;
         }
         else
         {
            StatusIsError = true;
            StatusText = string.IsNullOrWhiteSpace(result.ErrorMessage)
               ? Loc["EmailConfirmationViewModel.Status.ConfirmFailure"]
               : result.ErrorMessage;
         }
      }
      catch (Exception ex)
      {
         FailureFunnel.Record(ex, "EmailConfirmationViewModel.Confirm", nameof(EmailConfirmationViewModel));
         StatusIsError = true;
         StatusText = Loc["EmailConfirmationViewModel.Status.ConfirmFailure"];
      }
      finally
      {
         IsBusy = false;
         OnPropertyChanged(nameof(ConfirmButtonText));
         // Raised even when IsConfirmed did not change, because the banner also depends on
         // CurrentUser, which the call may have altered.
         OnPropertyChanged(nameof(IsBannerVisible));
      }
   }

   /// <summary>
   /// Re-sync <see cref="IsConfirmed"/> from the latest <see cref="AuthApiClient.CurrentUser"/>
   /// without a network call.
   /// </summary>
   public void Refresh()
   {
      // A signed-out user makes this false, and IsBannerVisible then hides the banner anyway. The
      // explicit notification covers a user change that leaves IsConfirmed the same.
      IsConfirmed = _auth.CurrentUser?.EmailConfirmed ?? false;
      OnPropertyChanged(nameof(IsBannerVisible));
   }

   // Whole seconds for the cooldown countdown, rounded up so it never reports
   // less than the server demands.
   private static int FormatSeconds(TimeSpan span) => (int)Math.Ceiling(span.TotalSeconds);
}
