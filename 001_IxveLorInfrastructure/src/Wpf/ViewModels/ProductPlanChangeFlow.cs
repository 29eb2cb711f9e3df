using System;
using System.Linq;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels
{
    /// <summary>
    /// The outcome of the product plan change flow. It has an optional message
    /// and, when a payment is needed, the payment request that was raised.
    /// </summary>
    public sealed record ProductPlanChangeResult(
        ProductPlanChangeOutcome Outcome,
        string? Message = null,
        PoolPaymentRequest? Payment = null);

    /// <summary>
    /// Executes the product plan change for a signed-in user through a
    /// <see cref="ProductSubscriptionViewModel"/>. Only the account owner may
    /// change the plan. The change is previewed, confirmed by the caller and then
    /// applied. A payment request raised while applying is returned to the caller.
    /// </summary>
    public static class ProductPlanChangeFlow
    {
        /// <summary>
        /// Checks run in a fixed order and each failure returns early. Confirm is called at most
        /// once, and only after a preview with no error that can be confirmed.
        /// </summary>
        public static async Task<ProductPlanChangeResult> RunAsync(
            ProductSubscriptionViewModel vm,
            Guid subscribedPlanId,
            Guid targetPlanId,
            Func<ProductSubscriptionViewModel, bool> confirm)
        {
            ArgumentNullException.ThrowIfNull(vm);
            ArgumentNullException.ThrowIfNull(confirm);

            var localizer = LocalizationService.Instance;

            await vm.LoadAsync();

            if (vm.HasError)
            {
                return new ProductPlanChangeResult(ProductPlanChangeOutcome.Refused, vm.ErrorMessage);
            }

            var plan = vm.Status?.PlanId;
            // A missing status, or a plan other than the one the caller expects, gives Unavailable
            // rather than Refused.
            if (plan is null || plan.Value != subscribedPlanId)
            {
                return ProductPlanChangeUnavailable();
            }

            if (!vm.IsAccountOwner())
            {
                return new ProductPlanChangeResult(
                    ProductPlanChangeOutcome.Refused,
                    localizer["ProductDetailUpgradeLeaderOnly"]);
            }

            ProductPlanChangeOption? option = null;
            if (vm.CanChangePlan)
            {
                // Only changeable plans match. When CanChangePlan is false the option stays null
                // and the result is Unavailable.
                option = vm.AvailablePlans.FirstOrDefault(c => c.PlanId == targetPlanId && c.IsChangeable);
            }

            if (option is null)
            {
                return ProductPlanChangeUnavailable();
            }

            // Preview first so the confirmation acts on the resolved change.
            await vm.PreviewChangePlanAsync(option);

            if (vm.HasPreviewError)
            {
                return new ProductPlanChangeResult(ProductPlanChangeOutcome.Refused, vm.PreviewError);
            }

            if (!vm.CanConfirmChange)
            {
                return vm.HasError
                    ? new ProductPlanChangeResult(ProductPlanChangeOutcome.Refused, vm.ErrorMessage)
                    : ProductPlanChangeUnavailable();
            }

            if (!confirm(vm))
            {
                // The preview is cleared on decline so the view model is not left holding a
                // pending change.
                vm.ClearChangePreview();
                return new ProductPlanChangeResult(ProductPlanChangeOutcome.Cancelled);
            }

            // A payment request raised while confirming is captured and returned.
            PoolPaymentRequest? paymentRequest = null;
            void onPaymentRequested(object? sender, PoolPaymentRequest request)
                => paymentRequest = request;

            // The handler is removed in finally, so this call stops capturing payment requests
            // from the view model even if confirming throws.
            vm.PaymentRequested += onPaymentRequested;
            try
            {
                await vm.ConfirmChangePlanAsync();
            }
            finally
            {
                vm.PaymentRequested -= onPaymentRequested;
            }

            // A payment request wins over any error or info message set during confirming.
            if (paymentRequest is not null)
            {
                return new ProductPlanChangeResult(ProductPlanChangeOutcome.PaymentRequested, Payment: paymentRequest);
            }

            if (vm.HasError)
            {
                return new ProductPlanChangeResult(ProductPlanChangeOutcome.Refused, vm.ErrorMessage);
            }

            // When confirming leaves neither an error nor an info message, the result is Cancelled
            // rather than Applied.
            return vm.HasInfo
                ? new ProductPlanChangeResult(ProductPlanChangeOutcome.Applied, vm.InfoMessage)
                : new ProductPlanChangeResult(ProductPlanChangeOutcome.Cancelled);
        }

        private static ProductPlanChangeResult ProductPlanChangeUnavailable()
            => new(
                ProductPlanChangeOutcome.Unavailable,
                LocalizationService.Instance["ProductDetailUpgradeUnavailable"]);
    }
}
