namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Subscription renewal outcomes, from GET audit/renewals.
///
/// PastDueSubscriptions/PastDuePoolSubscriptions — the two concepts differ:
/// pool share and personal subscription are not the same obligation count.
/// </summary>
public class RenewalSummary
{
	/// <summary>
	/// The length of the reporting window; FromUtc is the start of that window.
	/// </summary>
	public int Hours { get; set; }
	public DateTime FromUtc { get; set; }
	/// <summary>A subscription successfully renewed in the period.</summary>
	public int Renewed { get; set; }
	/// <summary>
	/// A retail subscription renewal-payment attempt was refused in the period.
	/// Pool renewal refusals are counted in PastDuePoolSubscriptions, not here.
	/// </summary>
	public int Refused { get; set; }
	/// <summary>Retail subscriptions waiting for a renewal payment.</summary>
	public int Waiting { get; set; }
	/// <summary>
	/// Among the ones waiting, those that are stuck.
	/// </summary>
	public int WaitingStuck { get; set; }
	/// <summary>Most frequent refusal reasons in the period.</summary>
	public List<RenewalRefusalReason>? TopRefusalReasons { get; set; }
	/// <summary>Own subscriptions that are past due, without time filter.</summary>
	public int PastDueSubscriptions { get; set; }
	/// <summary>Pool subscriptions that are past due — a separate concept.</summary>
	public int PastDuePoolSubscriptions { get; set; }
}

/// <summary>One refusal reason row (from GET audit/renewals → TopRefusalReasons).</summary>
public class RenewalRefusalReason
{
	public string Reason { get; set; } = null!;
	public int Count { get; set; }
}
