using System;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Contracts.Licensing;

namespace IxveLor.SDK;

/// <summary>
/// High-level helpers for guarding licensed sections of a plugin/application.
/// Prefer using this wrapper over calling <see cref="IxveLorLicense.IsValid"/>
/// scattered through the code.
/// </summary>
public static class LicenseGuard
{
    /// <summary>True if a check has completed and the license is valid.</summary>
    public static bool IsValid => IxveLorLicense.IsValid;

    /// <summary>Days remaining until expiration, or null if unknown.</summary>
    public static int? DaysRemaining => IxveLorLicense.DaysRemaining;

    /// <summary>
    /// Runs <paramref name="action"/> only if the license is valid. Returns true
    /// if the action ran.
    /// </summary>
    public static bool Protect(Action action, Action? onBlocked = null) =>
        IxveLorLicense.Protect(action, onBlocked);

    /// <summary>
    /// Same as <see cref="Protect(Action, Action?)"/>, but the callback gets the
    /// <see cref="LicenseResult"/> that explains why the action was blocked (can be
    /// null).
    /// </summary>
    public static bool Protect(Action action, Action<LicenseResult?>? onBlocked) =>
        IxveLorLicense.Protect(action, onBlocked);

    /// <summary>
    /// Returns the onBlocked value, or default(T) when no fallback is given and the license is not
    /// valid.
    /// </summary>
    public static T? Protect<T>(Func<T?> action, Func<T?>? onBlocked = null) =>
        IxveLorLicense.Protect(action, onBlocked);

    /// <summary>Throw <see cref="LicenseException"/> instead of invoking a fallback.</summary>
    public static void OrThrow(Action action) => IxveLorLicense.ProtectOrThrow(action);

    /// <summary>
    /// Throws LicenseException instead of returning default(T) when the license is not valid.
    /// </summary>
    public static T? OrThrow<T>(Func<T?> action) => IxveLorLicense.ProtectOrThrow(action);

    /// <summary>
    /// Асинхронная проверка лицензии.
    /// </summary>
    public static Task<LicenseResult> CheckAsync(CancellationToken ct = default) =>
        IxveLorLicense.CheckAsync(ct);
}
