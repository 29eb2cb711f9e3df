namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Разбор путей отказа <c>POST /api/billing/pay</c> по машинному коду ответа.
/// Тут только распознавание кодов, по которым приложение действует по-особому.
/// </summary>
public static class PaymentRefusals
{
	/// <summary>
	/// Оплата уже получена: <c>PAYMENT_ALREADY_RECEIVED</c> либо
	/// <c>PRODUCT_ALREADY_PAID</c> — услуга уже оформлена (повторная оплата
	/// заблокирована сервером).
	/// </summary>
	public static readonly string[] EntitlementAlreadyGrantedCodes =
	{
		"PAYMENT_ALREADY_RECEIVED",
		"PRODUCT_ALREADY_PAID",
	};

	/// <summary>Отказ указывает, что предоставление уже есть (см. <see cref="EntitlementAlreadyGrantedCodes"/>).</summary>
	public static bool EntitlementAlreadyGranted(string? code) =>
		code != null && Array.IndexOf(EntitlementAlreadyGrantedCodes, code) >= 0;
}
