/*
 * Holds one fixed string naming the KYC consent version.
 */
namespace IxveLor.Infrastructure.ApiClient;

public static class KycConsent
{
    public const string Version = "pd-kyc-2026-09-30";
}
