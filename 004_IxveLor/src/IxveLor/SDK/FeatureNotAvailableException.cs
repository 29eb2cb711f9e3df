using System;
using Licensing;

namespace IxveLor.SDK;

/// <summary>
/// Thrown by helpers such as <see cref="FeatureGuard.OrThrow(string, System.Action)"/>
/// when the requested feature is not available.
/// </summary>
public class FeatureNotAvailableException : Exception
{
    /// <summary>The feature code being checked.</summary>
    private readonly string _featureCode;

    public string FeatureCode => _featureCode;

    /// <summary>
    /// Uses the localized default text, with the feature code placed into the message.
    /// </summary>
    public FeatureNotAvailableException(string featureCode)
        : base(Localizer.TranslateFormat(
            "Ex.FeatureNotAvailable",
            "Фича '{0}' недоступна в текущем плане подписки.",
            new object[] { featureCode }))
    {
        _featureCode = featureCode;
    }

    /// <summary>
    /// The caller supplies the final text, which is not localized here.
    /// </summary>
    public FeatureNotAvailableException(string featureCode, string message)
        : base(message)
    {
        _featureCode = featureCode;
    }

    public FeatureNotAvailableException(string featureCode, string message, Exception innerException)
        : base(message, innerException)
    {
        _featureCode = featureCode;
    }
}
