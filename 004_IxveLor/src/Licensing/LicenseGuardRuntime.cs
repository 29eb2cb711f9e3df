/*
 * Turns a license verdict into exceptions for the strict helpers. LicenseVerifier returns only
 * when the verdict is valid and the feature is allowed; otherwise it throws
 * FeatureNotAvailableException wrapping a LicenseException that carries the verdict's status and
 * message. LicenseBlocker.ThrowIfBlocked throws on every path, choosing status and message from
 * the verdict, a not-checked fallback or a Blocked default.
 */
using System;
using App.Strings;
using IxveLor.Contracts.Licensing;
using IxveLor.SDK;

namespace Licensing;

/// <summary>
/// Internal helpers that translate raw <see cref="LicenseResult"/> payloads into
/// <see cref="FeatureNotAvailableException"/> for feature checks.
/// </summary>
internal static class LicenseVerifier
{
    public static void EnsureFeatureAvailable(string featureCode, LicenseResult? verdict, bool featureAllowed)
    {
        if (verdict == null || !verdict.IsValid)
        {
            // A missing verdict is replaced by NotCheckedYet, so the inner exception then carries
            // Status Unknown and its message.
            var v = verdict ?? LicenseResult.NotCheckedYet();

            // The ordinal error-code match is tested before IsDefinitiveDenial, so a verdict
            // meeting both gets this message.
            if (string.Equals(v.ErrorCode, StringCache.GetString0(), StringComparison.Ordinal))
            {
                throw new FeatureNotAvailableException(
                    featureCode,
                    Localizer.Translate(StringCache.GetString1(), StringCache.GetString2()),
                    new LicenseException(v.Status, v.Message));
            }

            if (IxveLorLicense.IsDefinitiveDenial(v))
            {
                throw new FeatureNotAvailableException(
                    featureCode,
                    Localizer.Translate(StringCache.GetString3(), StringCache.GetString4()),
                    new LicenseException(v.Status, v.Message));
            }

            throw new FeatureNotAvailableException(
                featureCode,
                Localizer.TranslateFormat(StringCache.GetString5(), StringCache.GetString6(), new object[] { v.Message }),
                new LicenseException(v.Status, v.Message));
        }

        // Checked only after the verdict proved valid, so an invalid verdict never reaches this
        // default-message exception.
        if (!featureAllowed)
        {
            throw new FeatureNotAvailableException(featureCode);
        }
    }
}

/// <summary>
/// Internal helpers that translate raw <see cref="LicenseResult"/> payloads into
/// <see cref="LicenseException"/> for the strict / throw helpers.
/// </summary>
internal static class LicenseBlocker
{
    /// <summary>
    /// Any non-null verdict is thrown as-is, even one with IsValid true; the product key matters
    /// only when the verdict is null.
    /// </summary>
    public static void ThrowIfBlocked(string productKey, LicenseResult? verdict)
    {
        if (verdict != null)
        {
            throw new LicenseException(verdict.Status, verdict.Message);
        }

        if (IxveLorLicense.IsStubVersionAllowed(productKey, IxveLorLicense.PanelVersions.PanelVersionFloor))
        {
            var fallback = LicenseResult.NotCheckedYet();
            throw new LicenseException(fallback.Status, fallback.Message);
        }

        throw new LicenseException(
            LicenseCheckStatus.Blocked,
            Localizer.Translate(StringCache.GetString7(), StringCache.GetString8()));
    }
}
