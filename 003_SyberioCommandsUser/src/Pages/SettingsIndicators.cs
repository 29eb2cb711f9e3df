using System.Windows.Media;
using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Рассчитывает состояние 2FA по результату запроса:
/// success + true = enabled, success + false = disabled, otherwise unknown.
/// </summary>
public static class TwoFactorOutcome
{
    /// <summary>
    /// A null flag yields Unknown even when the request itself succeeded.
    /// </summary>
    public static TwoFactorState From(bool isSuccess, bool? twoFactorEnabled) =>
        isSuccess && twoFactorEnabled.HasValue
            ? (twoFactorEnabled.Value ? TwoFactorState.Enabled : TwoFactorState.Disabled)
            : TwoFactorState.Unknown;
}
