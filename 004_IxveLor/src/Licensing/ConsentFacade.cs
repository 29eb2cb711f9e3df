using IxveLor.SDK.Legal;

using System;

namespace Licensing
{
    /// <summary>Entry point for resolving a product's telemetry consent.</summary>
    internal static class ConsentFacade
    {
        /// <summary>
        /// Returns the telemetry-consent decision that applies to a product.
        /// </summary>
        internal static TelemetryConsent ResolveConsent(string productKey, Guid? installationId)
        {
            // Resolving consent can also queue the product's file.
            return AgreementStore.ResolveTelemetryConsent(productKey, installationId);
        }
    }
}
