using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Wpf.ViewModels
{
    /// <summary>
    /// Plan options offered for changing a licensed product's plan. The plans
    /// are fetched from the catalog and built into selectable rows. When a client
    /// is missing or the plans cannot be loaded the result is an empty list, so
    /// the caller can keep its own fallback.
    /// </summary>
    public static class ProductPlanChangeOptions
    {
        /// <summary>
        /// Builds the plan options from already-fetched plans, marking the current
        /// plan by its id only.
        /// </summary>
        public static IReadOnlyList<ProductPlanChangeOption> From(
            IEnumerable<ProductPlanDto> plans,
            Guid? currentPlanId,
            string period)
            => From(plans, currentPlanId, period, null);

        /// <summary>
        /// Builds the plan options from already-fetched plans. Only user-licence
        /// plans are offered. Each is priced for the selected <paramref name="period"/>
        /// and ordered by that price, and rows without a price sort last.
        /// When <paramref name="currentPlanId"/> is unknown, the plan matching
        /// <paramref name="currentPlanTier"/> is marked as current instead.
        /// </summary>
        public static IReadOnlyList<ProductPlanChangeOption> From(
            IEnumerable<ProductPlanDto> plans,
            Guid? currentPlanId,
            string period,
            string? currentPlanTier)
        {
            ArgumentNullException.ThrowIfNull(plans);

            // Any period that is not the yearly code, including null or an unknown code, gets the
            // monthly price and the monthly code.
            var yearly = string.Equals(period, BillingPeriodOption.Yearly.Code, StringComparison.OrdinalIgnoreCase);

            return plans
                .Where(c => string.Equals(c.BillingModel, BillingModelOption.UserLicense.Code, StringComparison.OrdinalIgnoreCase))
                .Select(c => new ProductPlanChangeOption(
                    c.PlanId,
                    c.DisplayName ?? c.Name,
                    yearly ? c.YearlyPrice : c.MonthlyPrice,
                    c.Currency,
                    yearly ? BillingPeriodOption.Yearly.Code : BillingPeriodOption.Monthly.Code,
                    IsCurrentPlan(c, currentPlanId, currentPlanTier),
                    c.PlanTier))
                .OrderBy(option => option.PeriodPrice ?? decimal.MaxValue)
                .ToList();
        }

        /// <summary>
        /// Whether a plan is the user's current one. The id decides when it is
        /// known. Otherwise the tier decides, and the free tier never matches.
        /// </summary>
        private static bool IsCurrentPlan(ProductPlanDto plan, Guid? currentPlanId, string? currentPlanTier)
            => (currentPlanId.HasValue && plan.PlanId == currentPlanId.Value)
               || (!currentPlanId.HasValue
                   && !string.IsNullOrEmpty(currentPlanTier)
                   && !string.Equals(currentPlanTier, ProductPlanChangeResolver.FreeTier, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(plan.PlanTier, currentPlanTier, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Fetches and builds the plan options for the product whose licence holds
        /// the current plan. The result is an empty list when a client or the plan
        /// id is missing, when no licence matches, or when the plans cannot be loaded.
        /// </summary>
        public static async Task<IReadOnlyList<ProductPlanChangeOption>> LoadAsync(
            LicenseApiClient? licenses,
            CatalogApiClient? catalog,
            Guid? currentPlanId,
            string period,
            CancellationToken ct = default)
        {
            if (licenses is null || catalog is null || currentPlanId is null)
            {
                return Array.Empty<ProductPlanChangeOption>();
            }

            // The licence holding the current plan names the product to list.
            var licensesResult = await licenses.GetUserLicensesAsync(ct).ConfigureAwait(false);
            // The first licence on the current plan decides the product. Null licence data gives
            // an empty list.
            var productId = licensesResult.Data?
                .FirstOrDefault(licence => licence.PlanId == currentPlanId)?.ProductId;
            if (productId is null)
            {
                return Array.Empty<ProductPlanChangeOption>();
            }

            // Continuations after ConfigureAwait(false) may not run on the UI thread. Callers must
            // marshal back before touching bound collections.
            var plansResult = await catalog.GetProductPlansAsync(productId.Value, ct).ConfigureAwait(false);
            // A failed result or null data gives an empty list instead of throwing, so callers
            // keep their fallback.
            return plansResult.IsSuccess && plansResult.Data is not null
                ? From(plansResult.Data, currentPlanId, period)
                : Array.Empty<ProductPlanChangeOption>();
        }

        /// <summary>
        /// Fetches one product's plan options for the requested period. The plan
        /// matching <paramref name="currentPlanTier"/> is marked as current. The
        /// result is an empty list when the catalog client is missing or the plans
        /// cannot be loaded.
        /// </summary>
        public static async Task<IReadOnlyList<ProductPlanChangeOption>> LoadForProductAsync(
            CatalogApiClient? catalog,
            Guid productId,
            string? currentPlanTier,
            string period,
            CancellationToken ct = default)
        {
            if (catalog is null)
            {
                return Array.Empty<ProductPlanChangeOption>();
            }

            var plansResult = await catalog.GetProductPlansAsync(productId, ct).ConfigureAwait(false);
            return plansResult.IsSuccess && plansResult.Data is not null
                ? From(plansResult.Data, null, period, currentPlanTier)
                : Array.Empty<ProductPlanChangeOption>();
        }
    }
}
