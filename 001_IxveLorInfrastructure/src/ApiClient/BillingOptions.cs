namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Период оплаты подписки на продукт; имя члена — значение на проводе ("Month" | "Year").</summary>
public enum BillingPeriod
{
    Month,
    Year,
}

/// <summary>Период оплаты, который клиент предлагает при смене тарифа, с его значением на проводе.</summary>
public sealed class BillingPeriodOption
{
    public static readonly BillingPeriodOption Monthly = new(BillingPeriod.Month);
    public static readonly BillingPeriodOption Yearly = new(BillingPeriod.Year);

    private BillingPeriodOption(BillingPeriod period) => Code = period.ToString();

    /// <summary>Значение периода в запросах и ответах подписки.</summary>
    public string Code { get; }
}

/// <summary>Модель оплаты тарифа, который клиент предлагает при смене тарифа, с её значением на проводе.</summary>
public sealed class BillingModelOption
{
    /// <summary>Подписка на продукт для пользователя: тарифы, между которыми переходит подписка.</summary>
    public static readonly BillingModelOption UserLicense = new(BillingModels.Subscription);

    private BillingModelOption(string code) => Code = code;

    /// <summary>Значение <c>BillingModel</c> тарифа.</summary>
    public string Code { get; }
}
