using System;
using System.Collections.Generic;
using System.Linq;
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// The plan-compare matrix's per-plan purchase caption key — pure logic, no
/// localization service and no UI type, so its tests run without an app host. The wording behind each
/// key lives in strings.json (planCompare.purchase.*), resolved by the grid's caption converter.
/// </summary>
public static class PlanPurchaseCaption
{
    /// <summary>
    /// True when the contextual caption button offers a subscription CHANGE for plan
    /// <paramref name="planId"/>: the plan sells to operators (per-seat subscription), the operator
    /// holds an ACTIVE DIRECT subscription — purchased, not expired, not a trial — and that
    /// subscription is on a DIFFERENT plan.
    /// </summary>
    public static bool OffersChange(string planBillingModel, Guid planId, IEnumerable<UserLicenseDto> productLicenses) =>
        string.Equals(planBillingModel, BillingModels.Subscription, StringComparison.OrdinalIgnoreCase) &&
        ActiveDirectSubscription(productLicenses) is { PlanId: { } heldPlanId } &&
        heldPlanId != planId;

    /// <summary>The strings.json key for the caption button on plan <paramref name="planId"/>: the
    /// change key when a subscription change is offered, otherwise the default caption key.</summary>
    public static string KeyFor(string planBillingModel, Guid planId, IEnumerable<UserLicenseDto> productLicenses) =>
        OffersChange(planBillingModel, planId, productLicenses) ? "planCompare.purchase.change" : "planCompare.purchase.current";

    /// <summary>The product's ACTIVE DIRECT subscription among the operator's licenses, or null.
    /// ActivateLicense's dedup guarantees at most one subscription per product per user. An expired
    /// subscription a lapse leaves behind is never returned.</summary>
    public static UserLicenseDto? ActiveDirectSubscription(IEnumerable<UserLicenseDto>? productLicenses) =>
        productLicenses?.FirstOrDefault(l =>
            l.IsPurchased == true &&
            string.Equals(l.BillingModel, BillingModels.Subscription, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(l.Status, "active", StringComparison.OrdinalIgnoreCase) &&
            !l.IsExpired &&
            !l.IsTrial);
}
