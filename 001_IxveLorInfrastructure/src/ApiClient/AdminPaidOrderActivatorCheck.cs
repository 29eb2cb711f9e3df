/*
 * Holds the server's answer when an operator checks the license of a paid order, and turns it into
 * a multi-line report. Deserialization fills the JSON-bound properties. ReportText then reads them
 * in a fixed order: order license, account license, service subscription, pool subscription. It
 * formats each line through localized templates from the shared localization instance and joins
 * the lines with the platform newline. The order-license line is written in every case, and the
 * other three only when their data is present, so the report has one to four lines.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

// Модели ответов административных read-API портала. Поля — camelCase.
namespace IxveLor.Infrastructure.ApiClient;

// --- Неразобранные активации ---

/// <summary>
/// Проверка оператором лицензии оплаченного заказа. Сервер возвращает признаки РАЗДЕЛЬНО —
/// лицензия заказа (<see cref="OrderLicenseStatus"/>), лицензия аккаунта, подписка сервиса,
/// подписка пула, — чтобы все четыре признака проверял именно человек.
/// </summary>
public class AdminPaidOrderActivatorCheck
{
    [JsonPropertyName("orderLicenseId")]                 public Guid? OrderLicenseId { get; set; }
    [JsonPropertyName("orderLicenseStatus")]             public string? OrderLicenseStatus { get; set; }
    [JsonPropertyName("orderLicenseExpiresAtUtc")]       public DateTime? OrderLicenseExpiresAtUtc { get; set; }
    [JsonPropertyName("accountHasActiveLicense")]        public bool AccountHasActiveLicense { get; set; }
    /// <summary>
    /// Gates the two account fields above and below. When this is false the report has no account
    /// line at all, which keeps "not checked" apart from "checked, no active license".
    /// </summary>
    [JsonPropertyName("accountLicenseEvaluated")]        public bool AccountLicenseEvaluated { get; set; }
    [JsonPropertyName("accountActiveLicenseId")]         public Guid? AccountActiveLicenseId { get; set; }
    [JsonPropertyName("accountActiveLicenseExpiresAtUtc")] public DateTime? AccountActiveLicenseExpiresAtUtc { get; set; }
    [JsonPropertyName("subscriptionStatus")]             public string? SubscriptionStatus { get; set; }
    [JsonPropertyName("poolSubscriptionStatus")]         public string? PoolSubscriptionStatus { get; set; }

    /// <summary>
    /// Expression-bodied, so every access goes back to LocalizationService.Instance rather than
    /// caching it in a field.
    /// </summary>
    private static LocalizationService Loc => LocalizationService.Instance;

    /// <summary>
    /// Текст проверки: по строке на каждый признак — лицензия заказа, лицензия аккаунта,
    /// подписка сервиса, подписка пула.
    /// </summary>
    public string ReportText
    {
        get
        {
            var lines = new List<string>();

            // This line is added unconditionally. With an id, the template gets the id as argument
            // 0 and the status text as argument 1, and the raw status is handed to
            // SubscriptionWords.License even when it is null. Without an id, the "none" text is
            // used.
            lines.Add(OrderLicenseId is { } orderId
                ? string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyActivator_OrderLicenseFmt"], orderId, SubscriptionWords.License(OrderLicenseStatus))
                : Loc["Admin_PaidUnfulfilled_VerifyActivator_OrderLicenseNone"]);

            // When the account was not evaluated, AccountHasActiveLicense is ignored even if the
            // server sent true.
            if (AccountLicenseEvaluated)
            {
                // string.Format renders a null AccountActiveLicenseId as an empty string. The
                // expiry suffix is appended only when a date exists, always in dd.MM.yyyy with
                // invariant digits, whatever the current culture.
                lines.Add(AccountHasActiveLicense
                    ? string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyActivator_AccountLicenseFmt"], AccountActiveLicenseId)
                      + (AccountActiveLicenseExpiresAtUtc is { } expires
                          ? string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyActivator_UntilFmt"], expires.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture))
                          : string.Empty)
                    : Loc["Admin_PaidUnfulfilled_VerifyActivator_AccountLicenseNone"]);
            }

            // `is { }` matches any non-null string, including an empty one, so an empty status
            // still produces a line.
            if (SubscriptionStatus is { } sub)
                lines.Add(string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyActivator_SubscriptionFmt"], SubscriptionWords.Status(sub)));
            if (PoolSubscriptionStatus is { } pool)
                lines.Add(string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyActivator_PoolSubscriptionFmt"], SubscriptionWords.Status(pool)));
            // Joined without a trailing newline, so a report with only the order line is a single
            // line.
            return string.Join(Environment.NewLine, lines);
        }
    }
}
