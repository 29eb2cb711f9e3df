/*
 * Gets this machine's hardware fingerprint from MachineInfoService and registers the machine with
 * the server through InstallationApiClient, turning every outcome into a MachineRegistrationResult
 * value instead of an exception. TryGetFingerprint reads the fingerprint without any network call
 * and tells a transient failure from a permanent one. RegisterAsync first returns a cached success
 * if it was obtained for the current account, then checks the client, builds the request and sorts
 * the server's answer into a refusal detail. Only a Registered result with a non-empty MachineId
 * is cached, so every refusal leaves the next call free to try again.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Security;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Регистрация этой машины на сервере.
/// </summary>
/// <remarks>
/// Успешный результат запоминается для учётной записи, под которой он получен.
/// </remarks>
public static class MachineRegistrar
{
    /// <summary>
    /// Guards both cache fields together, so a reader never sees a result paired with another
    /// account's id.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Valid only while CurrentUserContext reports the account stored in _cachedForAccount; once
    /// the account changes, RegisterAsync goes to the server again and overwrites both fields.
    /// </summary>
    private static MachineRegistrationResult? _cached;
    private static Guid? _cachedForAccount;

    /// <summary>Отпечаток машины без обращения к сети; пустой, если построить его нельзя.</summary>
    public static bool TryGetFingerprint(out string fingerprint, out string detail) =>
        TryGetFingerprint(out fingerprint, out detail, out _);

    /// <summary>
    /// Отпечаток машины и признак того, что его можно добрать позже.
    /// </summary>
    /// <remarks>
    /// <paramref name="transient"/> отличает временный отказ от постоянного.
    /// </remarks>
    public static bool TryGetFingerprint(out string fingerprint, out string detail, out bool transient)
    {
        // Set before the try so the out value is assigned on the success path too, where it stays
        // false.
        transient = false;

        try
        {
            // Only MachineFingerprintException is caught below; any other exception from
            // GetMachineInfo reaches the caller.
            fingerprint = MachineInfoService.Instance.GetMachineInfo().HardwareFingerprint;
            detail = string.Empty;
            return true;
        }
        catch (MachineFingerprintException ex)
        {
            transient = ex.IsTransient;

            var logger = LoggerFactory.Default.CreateLogger("MachineRegistrar");

            // A transient failure is logged as a warning and a permanent one as an error, matching
            // how RegisterAsync maps them.
            if (ex.IsTransient)
            {
                logger.Warning($"LGC-637: отпечаток машины сейчас не построен: {ex.Message}");
            }
            else
            {
                logger.Error($"LGC-637: отпечаток машины не построен: {ex.Message}");
            }

            // On failure the fingerprint is an empty string and detail carries the exception
            // message.
            fingerprint = string.Empty;
            detail = ex.Message;
            return false;
        }
    }

    /// <summary>Регистрирует машину для вошедшего участника; результат тотальный — отказ вернется значением.</summary>
    public static async Task<MachineRegistrationResult> RegisterAsync(
        InstallationApiClient installClient,
        CancellationToken ct = default)
    {
        var logger = LoggerFactory.Default.CreateLogger("MachineRegistrar");

        var account = CurrentUserContext.Current.AccountId;

        // The cache is checked before installClient, so a cached success is returned even when the
        // client is null.
        lock (Gate)
        {
            if (_cached is not null && _cachedForAccount == account)
            {
                return _cached;
            }
        }

        if (installClient is null)
        {
            logger.Error("LGC-664: регистрация машины невозможна — клиент установки не поднят");
            return MachineRegistrationResult.Refused("install client unavailable");
        }

        MachineRegistrationInfo info;

        try
        {
            info = MachineInfoService.Instance.GetMachineInfo();
        }
        catch (MachineFingerprintException ex) when (ex.IsTransient)
        {
            // Временная заминка: машину удастся опознать при следующей попытке.
            logger.Warning($"LGC-637: отпечаток машины сейчас не построен: {ex.Message}");
            // NotIdentifiedYet makes LogNotRegistered write a warning, while HardwareIdUnavailable
            // below is logged as an error.
            return new MachineRegistrationResult(MachineRegistrationOutcome.NotIdentifiedYet, Guid.Empty, ex.Message);
        }
        catch (MachineFingerprintException ex)
        {
            logger.Error($"LGC-637: отпечаток машины не построен: {ex.Message}");
            return new MachineRegistrationResult(MachineRegistrationOutcome.HardwareIdUnavailable, Guid.Empty, ex.Message);
        }

        try
        {
            var request = new RegisterMachineRequest
            {
                HardwareFingerprint = info.HardwareFingerprint,
                MachineIdentity = info.MachineIdentity,
                LegacyHardwareFingerprint = MachineInfoService.Instance.GetRetiredFingerprintForLookup(),
                ComponentHashes = info.ComponentHashes,
                LegacyV2Fingerprint = info.LegacyV2Fingerprint,
                MachineName = info.MachineName,
                OperatingSystem = info.OperatingSystem
            };

            var result = await installClient.RegisterMachineAsync(request, ct).ConfigureAwait(false);

            // All three conditions must hold; a successful response whose MachineId is Guid.Empty
            // falls through the checks below to the generic refusal.
            if (result.IsSuccess && result.Data is not null && result.Data.MachineId != Guid.Empty)
            {
                var registered = new MachineRegistrationResult(
                    MachineRegistrationOutcome.Registered,
                    result.Data.MachineId,
                    string.Empty);

                // The cache is written only after the await, so two concurrent calls for one
                // account can both reach the server, and the later write wins.
                lock (Gate)
                {
                    _cached = registered;
                    _cachedForAccount = account;
                }

                return registered;
            }

            // Нет соединения: попытка и не началась.
            if (TransportFailure.IsTransportOnlyCode(result.ErrorCode))
            {
                logger.Warning($"LGC-664: регистрация машины не выполнена — нет связи ({result.ErrorCode})");
                // Keeping the transport code as Detail lets IsNoConnection recognise this refusal
                // later.
                return MachineRegistrationResult.Refused(result.ErrorCode ?? string.Empty);
            }

            // Сессия истекла штатно — в ошибку не пишем.
            if (result.SessionExpired)
            {
                logger.Warning("LGC-664: регистрация машины отложена — сессия истекла, нужен повторный вход");
                // SessionExpiredDetail makes IsNoSession true, so LogNotRegistered reports this as
                // a warning.
                return MachineRegistrationResult.Refused(MachineRegistrationResult.SessionExpiredDetail);
            }

            // 401 без кода сервера — штатная отсрочка до повторного входа, а не отказ.
            if (result.StatusCode == 401)
            {
                logger.Warning($"LGC-664: сервер отверг токен (401) — регистрация машины отложена до повторного входа ({result.ErrorCode ?? "-"})");
                return MachineRegistrationResult.Refused(MachineRegistrationResult.SessionExpiredDetail);
            }

            // Потолок машин участника — отказ по делу, а не сбой.
            if (result.ErrorCode == "MACHINES_PER_USER_LIMIT_EXCEEDED")
            {
                logger.Warning("LGC-664: сервер отказал в регистрации машины — исчерпан потолок машин участника (" + result.ErrorCode + ")");
                return MachineRegistrationResult.Refused(result.ErrorCode);
            }

            // Checks run in a fixed order: transport, expired session, bare 401, machine limit,
            // and only then the generic error.
            logger.Error($"LGC-664: сервер отказал в регистрации машины: {result.ErrorCode ?? "-"}");
            return MachineRegistrationResult.Refused(result.ErrorCode ?? string.Empty);
        }
        catch (Exception ex)
        {
            // Сеть или разбор: регистрация повторится при следующем заходе, а падать ей нельзя.
            FailureFunnel.Record(ex, nameof(RegisterAsync));

            // The exception is already recorded by FailureFunnel just above; this log line is
            // written while the logger funnel is suppressed.
            using (SignalFunnels.SuppressLoggerFunnel())
            {
                logger.Error($"LGC-664: регистрация машины не выполнена: {ex.Message}");
            }

            // The catch is broad enough to take OperationCanceledException, so cancelling through
            // ct yields a Refused result instead of throwing.
            return MachineRegistrationResult.Refused(ex.Message);
        }
    }
}
