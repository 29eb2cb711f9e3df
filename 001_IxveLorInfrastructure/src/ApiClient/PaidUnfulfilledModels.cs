/*
 * Describes a paid order whose account service did not activate automatically, as read from the
 * server, and derives operator actions and display text from it. The Stage string, compared
 * exactly, decides which actions are offered. Most action flags combine it with the refusal time,
 * the auto-refund id or the payment id; CanRetryActivation comes straight from the server. Display
 * properties map stage and type codes to localized text and format amount, paid time and age.
 * PaidUnfulfilledStageText holds the shared stage-to-label mapping.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

// Модели очереди «Неразобранные активации».
// В этом файле — только модели ПРОСМОТРА очереди.
namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Неразобранная активация — заказ оплачен, услуга аккаунта не активировалась автоматически;
/// оператор ведёт её до исхода.
/// </summary>
public class AdminPaidUnfulfilledOrder
{
    [JsonPropertyName("orderId")]               public Guid OrderId { get; set; }
    [JsonPropertyName("type")]                  public string Type { get; set; } = string.Empty;
    [JsonPropertyName("stage")]                 public string Stage { get; set; } = string.Empty;
    [JsonPropertyName("amount")]                public decimal Amount { get; set; }
    /// <summary>
    /// Defaults to true, so a response without this field is shown as a real payment time. When
    /// false, PaidAtFormatted wraps the same timestamp in the "created at" template.
    /// </summary>
    [JsonPropertyName("paidAtRecorded")]        public bool PaidAtRecorded { get; set; } = true;
    [JsonPropertyName("paidAtUtc")]             public DateTime PaidAtUtc { get; set; }
    [JsonPropertyName("subscriptionIdSnapshot")]public Guid? SubscriptionIdSnapshot { get; set; }
    [JsonPropertyName("ageHours")]              public double AgeHours { get; set; }
    [JsonPropertyName("failureReason")]         public string? FailureReason { get; set; }

    [JsonPropertyName("licenseId")]             public Guid? LicenseId { get; set; }
    [JsonPropertyName("paymentExternalId")]     public string? PaymentExternalId { get; set; }
    [JsonPropertyName("activationRefusedAtUtc")]public DateTime? ActivationRefusedAtUtc { get; set; }
    [JsonPropertyName("activationRefusalReason")]public string? ActivationRefusalReason { get; set; }
    [JsonPropertyName("autoRefundId")]          public string? AutoRefundId { get; set; }

    /// <summary>
    /// Сервер присылает имя и почтовый адрес аккаунта отдельными полями.
    /// </summary>
    [JsonPropertyName("accountName")]           public string? AccountName { get; set; }
    [JsonPropertyName("email")]                 public string? Email { get; set; }
    [JsonPropertyName("productName")]           public string? ProductName { get; set; }
    [JsonPropertyName("poolName")]              public string? PoolName { get; set; }
    [JsonPropertyName("planName")]              public string? PlanName { get; set; }
    /// <summary>
    /// Used when the field is absent. It feeds AmountFormatted together with Amount.
    /// </summary>
    [JsonPropertyName("currency")]              public string Currency { get; set; } = "RUB";

    [JsonPropertyName("canRetryActivation")]    public bool CanRetryActivation { get; set; }

    /// <summary>
    /// Plain string equality, so a stage that differs only in letter case enables nothing.
    /// </summary>
    public bool CanMarkRefundedManually => Stage == "NeedsHuman";

    /// <summary>
    /// All three conditions must hold: stage NeedsHuman, a recorded activation refusal and a
    /// non-empty auto-refund id.
    /// </summary>
    public bool CanRetryAutoRefund =>
        Stage == "NeedsHuman"
        && ActivationRefusedAtUtc is not null
        && !string.IsNullOrEmpty(AutoRefundId);

    /// <summary>
    /// Re-reading the cashier needs stage OutcomeUnknown and a non-empty external payment id.
    /// </summary>
    public bool CanRereadCashier =>
        Stage == "OutcomeUnknown"
        && !string.IsNullOrEmpty(PaymentExternalId);

    // --- производное ---
    public bool CanOperatorRefund =>
        ActivationRefusedAtUtc is null
        && Stage is "ActivationRetrying" or "NeedsHuman";

    /// <summary>
    /// In the refund flag above, `Stage is "ActivationRetrying" or "NeedsHuman"` binds as one
    /// pattern on Stage, so it requires no refusal time and one of those two stages. Verification
    /// adds AwaitingAutoRefund and ignores the refusal time.
    /// </summary>
    public bool CanVerify =>
        Stage is "ActivationRetrying"
            or "AwaitingAutoRefund"
            or "NeedsHuman";

    /// <summary>
    /// Any unrecognised stage, including an empty one, gets the generic unknown-stage label.
    /// </summary>
    public string StageText => PaidUnfulfilledStageText.For(Stage);

    /// <summary>
    /// Unknown type codes fall through and are shown raw, unlike stages, which get a generic label.
    /// </summary>
    public string TypeText => Type switch
    {
        "Purchase" => LocalizationService.Instance["Order_TypePurchase"],
        "Subscription" => LocalizationService.Instance["Order_TypeSubscription"],
        "Renewal" => LocalizationService.Instance["Order_TypeRenewal"],
        "Maintenance" => LocalizationService.Instance["Order_TypeMaintenance"],
        "Upgrade" => LocalizationService.Instance["Order_TypeUpgrade"],
        "AddSeats" => LocalizationService.Instance["Order_TypeAddSeats"],
        _ => Type,
    };

    /// <summary>
    /// Falls back from product name to the pool template to a dash. With ProductName null and
    /// PoolName "A", the result is the pool template filled with "A".
    /// </summary>
    public string ProductOrPool => ProductName ?? (PoolName is not null
        ? string.Format(CultureInfo.CurrentCulture, LocalizationService.Instance["Admin_PaidUnfulfilled_PoolFmt"], PoolName) : "—");

    public string AmountFormatted => PageHelpers.FormatCurrency(Amount, Currency, CultureInfo.CurrentCulture);

    /// <summary>
    /// Both branches use the same invariant pattern on the stored UTC value with no time-zone
    /// conversion; only the surrounding template differs.
    /// </summary>
    public string PaidAtFormatted => PaidAtRecorded
        ? PaidAtUtc.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
        : string.Format(CultureInfo.CurrentCulture, LocalizationService.Instance["Admin_PaidUnfulfilled_CreatedAtFmt"],
            PaidAtUtc.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));

    /// <summary>
    /// "0.#" keeps at most one decimal and drops a zero fraction: 3.0 gives "3" and 12.46 gives
    /// "12.5", with the decimal separator taken from the current culture.
    /// </summary>
    public string AgeFormatted => AgeHours.ToString("0.#", CultureInfo.CurrentCulture);
}

/// <summary>Человекочитаемые названия стадий неразобранной активации.</summary>
public static class PaidUnfulfilledStageText
{
    /// <summary>
    /// Case-sensitive match; any other string maps to the unknown-stage label and never echoes the
    /// raw code.
    /// </summary>
    public static string For(string stage) => stage switch
    {
        "ActivationRetrying" => LocalizationService.Instance["Admin_PaidUnfulfilled_StageActivationRetrying"],
        "NeedsHuman" => LocalizationService.Instance["Admin_PaidUnfulfilled_StageNeedsHuman"],
        "AwaitingAutoRefund" => LocalizationService.Instance["Admin_PaidUnfulfilled_StageAwaitingAutoRefund"],
        "OutcomeUnknown" => LocalizationService.Instance["Admin_PaidUnfulfilled_StageOutcomeUnknown"],
        _ => LocalizationService.Instance["Admin_PaidUnfulfilled_StageUnknown"],
    };
}
