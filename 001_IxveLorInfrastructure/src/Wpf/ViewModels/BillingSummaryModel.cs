namespace IxveLor.Infrastructure.Wpf.ViewModels;

using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
/// One charge heading for the billing page's Next charge header: the date the account is next
/// taken money, the amount and currency, the Autopay state behind it, and the
/// plan/subscription it comes from, shown so a member holding both can
/// tell apart which one the money is taken for.
/// </summary>
public sealed record NextCharge( DateTime DateUtc, decimal? Amount, string Currency, AutopayState Autopay, string Name);

/// <summary>
/// The billing page's summary line while the account still holds something paid: how many there
/// are, how much the next charge is for, and the one nearest in time.
/// </summary>
public static class BillingSummary
{
  private const string RubCurrency = "RUB";

  /// <summary>
  /// One amount exactly as the page shows a charge: the number in the pattern, whose first
  /// slot is the amount, its currency symbol behind it.
  /// </summary>
  public static string AmountText( decimal amount, string currency) => string.Format( System.Globalization.CultureInfo.CurrentCulture, IxveLor.Infrastructure.Wpf.Helpers.PageHelpers.L.PlanAmountPattern, amount, IxveLor.Infrastructure.Wpf.Helpers.PageHelpers.CurrencySymbol( currency) );

  /// <summary>
  /// An amount without any currency, for a sentence that already carries one of its own.
  /// </summary>
  public static string AmountValueText( decimal amount) => IxveLor.Infrastructure.ApiClient.MoneyText.Number( amount, null);

  /// <summary>
  /// The soonest charge either section still owes: an active pool or a paid subscription that is
  /// neither cancelling at the end of its period nor in its grace period and has a next billing
  /// date. Null when there is none.
  /// </summary>
  public static NextCharge Next( PoolSubscriptionStatusDto pool, UserSubscriptionDto product)
  {
    // A null pool or product simply adds no candidate, so two nulls end in an empty list and a
    // null result.
    List<NextCharge> charges = [];
    if (pool != null && pool.HasActiveSubscription && !pool.CancelAtPeriodEnd && !pool.IsInGracePeriod && pool.NextBillingDate is { } poolDate)
    {
      // The pool's charge is always stated in roubles, whatever currency its plans carry; the
      // amount may be null when no matching plan or period is found.
      charges.Add( new NextCharge( poolDate, Amount( pool), RubCurrency, AutopayDisplay.From( pool.HasSavedPaymentMethod), pool.PoolName ?? string.Empty));
    }

    // Another charge only while it will be taken: one left on the account that cancels at the end of
    // its period is never charged again
    if (product != null && product.IsPaid && product.SubscriptionId is { } && !product.CancelAtPeriodEnd && !product.IsInGracePeriod && product.NextBillingDate is { } productDate)
    {
      // The announced next charge amount wins over the list price, so a prorated or discounted
      // charge shows as it will be taken.
      charges.Add( new NextCharge( productDate, product.NextChargeAmount ?? product.Price, product.Currency, AutopayDisplay.From( product.HasSavedPaymentMethod), product.PlanName));
    }

    // The earliest date wins; with equal dates the pool stays first because OrderBy is stable. The
    // null-forgiving mark only quiets the compiler: the empty case still returns null.
    return charges.OrderBy( charge => charge.DateUtc).FirstOrDefault() !;
  }

  /// <summary>
  /// How many paid things the account holds, null when the plan section is paid but its count is
  /// not known. A plan is itself one paid thing, and a pool is another, so the two sections fold
  /// together rather than being read one in place of the other.
  /// </summary>
  public static int? Count( PoolSubscriptionStatusDto pool, UserSubscriptionDto product)
  {
    // The pool counts as one paid thing while active, even when it cancels at period end or sits
    // in grace, unlike in Next.
    int poolCount = pool?.HasActiveSubscription ?? false ? 1 : 0;

    // No plan section at all, or one on the free plan, which is a plan but holds nothing paid: the
    // pool alone stands, or the page's empty state when there is no pool either.
    if (product is not { IsPaid: true, SubscriptionId: not null })
    {
      return poolCount;
    }

    // A paid plan with an unknown count makes the whole total unknown rather than undercounting;
    // for example a pool of 1 and a missing count gives null, not 1.
    if (product.SubscriptionCount is not { } productCount)
    {
      return null;
    }

    // For example an active pool and a plan section reporting 2 gives 3.
    return poolCount + productCount;
  }

  private static decimal? Amount( PoolSubscriptionStatusDto pool)
  {
    // A plan change the member asked for sets the price once it comes into force by the next charge; otherwise the current plan does
    bool pendingApplies = !string.IsNullOrEmpty( pool.PendingPlanTier) && pool.PendingPlanEffectiveAt is { } effectiveAt && pool.NextBillingDate is { } nextDate && effectiveAt <= nextDate;
    // The pending plan is matched by tier ignoring case, the current one by its id; the first
    // match is taken when several fit.
    var plan = pendingApplies ? pool.AvailablePlans.FirstOrDefault( candidate => string.Equals( candidate.PlanTier, pool.PendingPlanTier, System.StringComparison.OrdinalIgnoreCase)) : pool.AvailablePlans.FirstOrDefault( candidate => pool.PoolPlanId == candidate.Id);

    if (plan is null)
    {
      return null;
    }

    // The period decides which price applies; any period other than year or month gives no amount.
    if (string.Equals( pool.Period, PoolPeriods.Year, System.StringComparison.OrdinalIgnoreCase))
    {
      return plan.YearlyPrice;
    }

    if (string.Equals( pool.Period, PoolPeriods.Month, System.StringComparison.OrdinalIgnoreCase))
    {
      return plan.MonthlyPrice;
    }

    return null;
  }
}
