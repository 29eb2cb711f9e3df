namespace IxveLor.Infrastructure.Configuration;

/// <summary>
/// Адреса, на которые экран оплаты ведёт читателя.
/// </summary>
public static class PaymentDisclosure
{
    /// <summary>Политика конфиденциальности платформы.</summary>
    public const string PrivacyPolicyUrl =
        "https://vendor.example/privacy";

    /// <summary>Публичная информация о платёжном агрегаторе.</summary>
    public const string ItgroupInfoUrl =
        "https://yoomoney.ru/document/informaciya-o-bankovskom-platejnom-agregatore-itgroup";

    /// <summary>Политика конфиденциальности ЮMoney.</summary>
    public const string YoomoneyPrivacyUrl =
        "https://yoomoney.ru/document/politika-konfidencialnosti-ooo-nko-yoomoney";
}
