using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Сводка оплат за период — ответ <c>GET /api/account/payments</c>
/// (BillingController.GetPaymentSummary).
///
/// Все суммы — в <see cref="Currency"/> (по умолчанию RUB):
/// <see cref="Paid"/> — сумма оплаченных, <see cref="Refunded"/> —
/// сумма возвратов, <see cref="Net"/> = Paid − Refunded.
///
/// <see cref="FullyRefundedOrders"/> / <see cref="PartiallyRefundedOrders"/> —
/// заказы с возвратами; <see cref="ExcludedOtherCurrencyOrders"/> — заказы
/// других валют, в суммы не входящие.
/// </summary>
public class AccountPaymentSummaryResponse
{
	/// <summary>
	/// Область, за которую сводка посчитана: <c>account</c> — весь аккаунт,
	/// <c>own</c> — только свои.
	/// </summary>
	public const string ScopeAccount = "account";
	public const string ScopeOwn = "own";

	/// <summary>
	/// Sent and read as the JSON property names below; renaming them breaks the wire contract with
	/// the server, and the C# names do not matter.
	/// </summary>
	[JsonPropertyName("fromUtc")]
	public DateTime FromUtc { get; set; }

	[JsonPropertyName("toUtc")]
	public DateTime ToUtc { get; set; }

	[JsonPropertyName("currency")]
	public string Currency { get; set; } = "RUB";

	/// <summary>
	/// Defaults to own when the response omits scope, so a missing field reads as the narrower area
	/// rather than the whole account.
	/// </summary>
	[JsonPropertyName("scope")]
	public string Scope { get; set; } = ScopeOwn;

	[JsonPropertyName("orderCount")]
	public int OrderCount { get; set; }

	[JsonPropertyName("paid")]
	public decimal Paid { get; set; }

	[JsonPropertyName("refunded")]
	public decimal Refunded { get; set; }

	/// <summary>
	/// Taken from the server as sent, not recomputed here; for example, Paid 1500 and Refunded 500
	/// should give Net 1000.
	/// </summary>
	[JsonPropertyName("net")]
	public decimal Net { get; set; }

	[JsonPropertyName("fullyRefundedOrders")]
	public int FullyRefundedOrders { get; set; }

	[JsonPropertyName("partiallyRefundedOrders")]
	public int PartiallyRefundedOrders { get; set; }

	[JsonPropertyName("excludedOtherCurrencyOrders")]
	public int ExcludedOtherCurrencyOrders { get; set; }
}
