/*
 * Holds the SDK's configuration and the result types its license and session calls return.
 * LicenseOptions keeps plain settable values and checks them only when Validate is called, which
 * throws ArgumentException on the first bad setting. LicenseResult is a mutable bag of verdict
 * fields with static factories, one per outcome, each fixing IsValid, Status, ErrorCode and a
 * message. Most factory messages come from Localizer.Translate with a key and a default text;
 * Blocked, NetworkError, Unavailable and CouldNotVerify use the caller's message as given.
 * SessionResult and SessionReleaseResult follow the same factory pattern for session calls, and
 * SessionExpiredEventArgs carries an error code, a message and an optional product key.
 */
using System;
using System.Collections.Generic;
using IxveLor.Contracts.Licensing;
using Licensing;

namespace IxveLor.SDK;

/// <summary>
/// Конфигурация IxveLor SDK с обязательными параметрами.
/// </summary>
public class LicenseOptions
{
    /// <summary>
    /// Ключ продукта — обязательный параметр.
    /// Формат: GG-XXXX-XXXX-XXXX-XXXX
    /// </summary>
    public string ProductKey { get; set; } = string.Empty;

    /// <summary>
    /// Таймаут для IPC запросов в секундах. Минимум: 1 секунда, максимум: 120 секунд.
    /// По умолчанию: 10 секунд.
    /// </summary>
    public int IpcTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// Период грейс (дни без лицензии). Минимум: 0 дней, максимум: 30 дней.
    /// По умолчанию: 7 дней.
    /// </summary>
    public int GracePeriodDays { get; set; } = 7;

    /// <summary>
    /// Версия плагина для регистрации. Опциональный параметр.
    /// </summary>
    public string? PluginVersion { get; set; }

    /// <summary>
    /// Проверять обновления при инициализации. По умолчанию: true.
    /// </summary>
    public bool CheckForUpdatesOnInit { get; set; } = true;

    /// <summary>
    /// Directory for local cache files.
    /// </summary>
    public string? CacheDirectory { get; set; }

    /// <summary>
    /// Logger instance (optional).
    /// </summary>
    public ILicenseLogger? Logger { get; set; }

    /// <summary>
    /// Валидирует конфигурацию.
    /// </summary>
    internal void Validate()
    {
        // The checks run in a fixed order and stop at the first failure, so a null, empty or
        // all-whitespace key reports "required" rather than a format error.
        if (string.IsNullOrWhiteSpace(ProductKey))
        {
            throw new ArgumentException("ProductKey is required", nameof(ProductKey));
        }

        if (!IsValidProductKeyFormat(ProductKey))
        {
            throw new ArgumentException(
                "Invalid ProductKey format. Expected: GG-XXXX-XXXX-XXXX-XXXX",
                nameof(ProductKey));
        }

        // Both bounds are inclusive: 1 and 120 pass, 0 and 121 throw; the grace check below works
        // the same way with 0 and 30 allowed.
        if (IpcTimeoutSeconds < 1 || IpcTimeoutSeconds > 120)
        {
            throw new ArgumentException(
                "IpcTimeoutSeconds must be between 1 and 120",
                nameof(IpcTimeoutSeconds));
        }

        if (GracePeriodDays < 0 || GracePeriodDays > 30)
        {
            throw new ArgumentException(
                "GracePeriodDays must be between 0 and 30",
                nameof(GracePeriodDays));
        }
    }

    /// <summary>
    /// Needs exactly five dash-separated parts: a case-sensitive "GG" prefix, then four groups of
    /// exactly four hex digits in either case. "GG-1a2B-0000-FFFF-9c9c" passes;
    /// "gg-1A2B-0000-FFFF-9C9C" fails on the prefix; a trailing dash adds a sixth, empty part and
    /// fails the count; a five-character group fails on length.
    /// </summary>
    private static bool IsValidProductKeyFormat(string productKey)
    {
        if (string.IsNullOrWhiteSpace(productKey))
        {
            return false;
        }

        var parts = productKey.Split('-');

        if (parts.Length != 5)
        {
            return false;
        }

        if (parts[0] != "GG")
        {
            return false;
        }

        for (var i = 1; i < 5; i++)
        {
            if (parts[i].Length != 4)
            {
                return false;
            }

            foreach (var c in parts[i])
            {
                if (!IsHexChar(c))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Uses explicit ASCII ranges, so full-width or other Unicode digits and letters are rejected.
    /// </summary>
    private static bool IsHexChar(char c) =>
        (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
}

/// <summary>
/// Результат проверки лицензии IxveLor.
/// </summary>
public class LicenseResult
{
    /// <summary>
    /// These three enum fields start at the cast value 255 rather than the enum's zero value.
    /// Success is the only factory that sets tier and billing, and none sets LicenseMode, so every
    /// other factory result keeps 255 in those fields.
    /// </summary>
    private PlanTier _planTier = (PlanTier)255;
    private BillingModel _billingModel = (BillingModel)255;
    private LicenseMode _licenseMode = (LicenseMode)255;
    /// <summary>
    /// Features and Message start non-null, as an empty array and an empty string, so a result from
    /// any factory can be enumerated or shown without a null check.
    /// </summary>
    private IReadOnlyList<string> _features = Array.Empty<string>();
    private string _message = string.Empty;

    /// <summary>
    /// IsValid is stored separately from Status; the factories keep the two consistent (Success and
    /// GracePeriod set true, all others false), but setting properties directly can combine them in
    /// any way.
    /// </summary>
    public bool IsValid { get; set; }

    public LicenseCheckStatus Status { get; set; }

    public PlanTier PlanTier
    {
        get => _planTier;
        set => _planTier = value;
    }

    public BillingModel BillingModel
    {
        get => _billingModel;
        set => _billingModel = value;
    }

    public LicenseMode LicenseMode
    {
        get => _licenseMode;
        set => _licenseMode = value;
    }

    public Guid? LicenseId { get; set; }

    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Success derives this by casting the span from DateTime.UtcNow to expiresAt to int, which
    /// truncates toward zero: 2.9 days ahead gives 2, half a day past gives 0, and 1.5 days past
    /// gives -1. Success does not check that expiresAt lies in the future.
    /// </summary>
    public int? DaysRemaining { get; set; }

    public DateTime? LeaseExpiresAt { get; set; }

    public IReadOnlyList<string> Features
    {
        get => _features;
        set => _features = value;
    }

    public IReadOnlyDictionary<string, int>? FeatureLimits { get; set; }

    public string Message
    {
        get => _message;
        set => _message = value;
    }

    public string? ErrorCode { get; set; }

    public string? ErrorDetails { get; set; }

    /// <summary>
    /// Read from Status alone, so it is true only when Status is GracePeriod, whatever IsValid or
    /// DaysRemaining hold.
    /// </summary>
    public bool IsInGracePeriod => Status == LicenseCheckStatus.GracePeriod;

    public bool IsOfflineMode { get; set; }

    public bool IsFromStaleCache { get; set; }

    public DateTime? OfflineModeExpiresAt { get; set; }

    public string SessionToken { get; set; } = string.Empty;

    public DateTime? SessionExpiresAt { get; set; }

    /// <summary>
    /// Creates a successful valid license result.
    /// </summary>
    public static LicenseResult Success(
        Guid licenseId,
        PlanTier planTier,
        BillingModel billingModel,
        DateTime? expiresAt = null,
        IReadOnlyList<string>? features = null,
        IReadOnlyDictionary<string, int>? featureLimits = null) => new()
        {
            IsValid = true,
            Status = LicenseCheckStatus.Valid,
            LicenseId = licenseId,
            PlanTier = planTier,
            BillingModel = billingModel,
            ExpiresAt = expiresAt,
            DaysRemaining = expiresAt.HasValue
                ? (int)(expiresAt.Value - DateTime.UtcNow).TotalDays
                : null,
            Features = features ?? Array.Empty<string>(),
            FeatureLimits = featureLimits,
            Message = Localizer.Translate("Lic.Active", "Лицензия активна")
        };

    /// <summary>
    /// Marks the result valid but leaves Features empty and FeatureLimits null. The day count goes
    /// both into DaysRemaining and into the formatted message.
    /// </summary>
    public static LicenseResult GracePeriod(
        Guid licenseId,
        int daysRemaining,
        DateTime gracePeriodEnd) => new()
        {
            IsValid = true,
            Status = LicenseCheckStatus.GracePeriod,
            LicenseId = licenseId,
            DaysRemaining = daysRemaining,
            Message = Localizer.TranslateFormat(
                "Lic.Grace",
                "Подключитесь к интернету. Осталось {0} дней grace period.",
                new object[] { daysRemaining })
        };

    /// <summary>
    /// Unlike the fixed-code factories, both the error code and the message come from the caller
    /// and the message is not localized.
    /// </summary>
    public static LicenseResult Blocked(
        string errorCode,
        string message,
        string? details = null) => new()
        {
            IsValid = false,
            Status = LicenseCheckStatus.Blocked,
            ErrorCode = errorCode,
            Message = message,
            ErrorDetails = details
        };

    /// <summary>
    /// NotFound, Expired, NoAvailableSeats and NoAssignment each pair a fixed ErrorCode with a
    /// translated message; compare against ErrorCode, because Message goes through
    /// Localizer.Translate.
    /// </summary>
    public static LicenseResult NotFound() => new()
    {
        IsValid = false,
        Status = LicenseCheckStatus.NotFound,
        ErrorCode = "LICENSE_NOT_FOUND",
        Message = Localizer.Translate("Lic.NotFound", "Лицензия не найдена. Активируйте продукт в User Panel.")
    };

    /// <summary>
    /// License term ended. Distinct from <see cref="NotFound"/>.
    /// </summary>
    public static LicenseResult Expired() => new()
    {
        IsValid = false,
        Status = LicenseCheckStatus.Expired,
        ErrorCode = "LICENSE_EXPIRED",
        Message = Localizer.Translate("Lic.Expired", "Срок лицензии закончился — продлите её или попросите владельца аккаунта.")
    };

    /// <summary>
    /// Always sets the code NETWORK_ERROR, while Unavailable reports the same status with a code
    /// the caller chooses, so only ErrorCode tells the two apart.
    /// </summary>
    public static LicenseResult NetworkError(string message) => new()
    {
        IsValid = false,
        Status = LicenseCheckStatus.NetworkError,
        Message = message,
        ErrorCode = "NETWORK_ERROR"
    };

    /// <summary>
    /// Agent unreachable. Reported with <see cref="LicenseCheckStatus.NetworkError"/> and the given error code.
    /// </summary>
    public static LicenseResult Unavailable(
        string errorCode,
        string message,
        string? details = null) => new()
        {
            IsValid = false,
            Status = LicenseCheckStatus.NetworkError,
            Message = message,
            ErrorCode = errorCode,
            ErrorDetails = details
        };

    /// <summary>
    /// The verdict could not be verified. Reported with <see cref="LicenseCheckStatus.Unknown"/>.
    /// </summary>
    public static LicenseResult CouldNotVerify(string errorCode, string message) => new()
    {
        IsValid = false,
        Status = LicenseCheckStatus.Unknown,
        ErrorCode = errorCode,
        Message = message
    };

    /// <summary>
    /// Shares Status Unknown with CouldNotVerify; only ErrorCode NOT_CHECKED marks this case.
    /// WaitForResultAsync returns it when its timeout finishes before the pending result.
    /// </summary>
    public static LicenseResult NotCheckedYet() => new()
    {
        IsValid = false,
        Status = LicenseCheckStatus.Unknown,
        ErrorCode = "NOT_CHECKED",
        Message = Localizer.Translate("Lic.NotChecked", "Лицензия ещё не проверена — повторите команду через несколько секунд. Если не помогает, откройте User Panel и оставьте её открытой.")
    };

    public static LicenseResult NoAvailableSeats() => new()
    {
        IsValid = false,
        Status = LicenseCheckStatus.NoAvailableSeats,
        ErrorCode = "NO_SEATS",
        Message = Localizer.Translate("Lic.NoSeats", "Все места заняты — попросите владельца аккаунта освободить одно или докупить.")
    };

    /// <summary>
    /// The user has no assignment of this product.
    /// </summary>
    public static LicenseResult NoAssignment() => new()
    {
        IsValid = false,
        Status = LicenseCheckStatus.NoAssignment,
        ErrorCode = "LICENSE_NOT_ASSIGNED",
        Message = Localizer.Translate("Lic.NoAssignment", "У вас нет доступа к этому продукту. Запросите привязку через User Panel.")
    };
}

/// <summary>
/// Session creation result.
/// </summary>
public class SessionResult
{
    /// <summary>
    /// Error leaves SessionId as Guid.Empty, SessionToken empty and ExpiresAt as default(DateTime),
    /// so those fields carry meaning only when IsSuccess is true.
    /// </summary>
    public bool IsSuccess { get; set; }

    public Guid SessionId { get; set; }

    public string SessionToken { get; set; } = string.Empty;

    public DateTime ExpiresAt { get; set; }

    public string? ErrorCode { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Neither factory sets this, so it stays false unless assigned directly.
    /// </summary>
    public bool IsRetrying { get; set; }

    public static SessionResult Success(Guid sessionId, string sessionToken, DateTime expiresAt) => new()
    {
        IsSuccess = true,
        SessionId = sessionId,
        SessionToken = sessionToken,
        ExpiresAt = expiresAt
    };

    public static SessionResult Error(string errorCode, string errorMessage) => new()
    {
        IsSuccess = false,
        ErrorCode = errorCode,
        ErrorMessage = errorMessage
    };
}

/// <summary>
/// Session release result.
/// </summary>
public class SessionReleaseResult
{
    public bool IsSuccess { get; set; }

    public string? ErrorCode { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Leaves ErrorCode and ErrorMessage null, so check IsSuccess before reading them.
    /// </summary>
    public static SessionReleaseResult Success() => new() { IsSuccess = true };

    public static SessionReleaseResult Error(string errorCode, string errorMessage) => new()
    {
        IsSuccess = false,
        ErrorCode = errorCode,
        ErrorMessage = errorMessage
    };
}

/// <summary>
/// Аргументы события истечения сессии.
/// </summary>
public class SessionExpiredEventArgs : EventArgs
{
    public string ErrorCode { get; }

    public string Message { get; }

    /// <summary>
    /// Продукт, сессия которого инвалидировалась.
    /// </summary>
    public string? ProductKey { get; }

    /// <summary>
    /// Chains to the three-argument constructor with a null ProductKey, so handlers must allow
    /// ProductKey to be null.
    /// </summary>
    public SessionExpiredEventArgs(string errorCode, string message)
        : this(errorCode, message, productKey: null)
    {
    }

    public SessionExpiredEventArgs(string errorCode, string message, string? productKey)
    {
        ErrorCode = errorCode;
        Message = message;
        ProductKey = productKey;
    }
}
