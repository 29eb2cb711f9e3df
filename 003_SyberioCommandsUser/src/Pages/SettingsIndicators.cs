using System.Windows.Media;
using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User.Pages;

/// <summary>Visual state of the 2FA block on the Security settings page.</summary>
public enum TwoFactorState
{
    /// <summary>Status is not known (no connection or server error) — treat as connection error.</summary>
    Unknown = -1,

    /// <summary>Disabled — server answered, 2FA is off.</summary>
    Disabled = 0,

    /// <summary>Enabled — server answered, 2FA is on.</summary>
    Enabled = 1
}

/// <summary>
/// Рассчитывает состояние 2FA по результату запроса:
/// success + true = enabled, success + false = disabled, otherwise unknown.
/// </summary>
public static class TwoFactorOutcome
{
    public static TwoFactorState From(bool isSuccess, bool? twoFactorEnabled) =>
        isSuccess && twoFactorEnabled.HasValue
            ? (twoFactorEnabled.Value ? TwoFactorState.Enabled : TwoFactorState.Disabled)
            : TwoFactorState.Unknown;
}
