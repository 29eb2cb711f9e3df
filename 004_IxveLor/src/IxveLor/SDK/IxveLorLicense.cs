/*
 * Static licensing entry points that read and act on the most recently stored license result
 * (latestResult) and on per-product caches shared with the other parts of this partial class.
 * Limit checks look up feature limits in that result, and the guard methods run caller delegates
 * only after the validity or feature check has not thrown. Per-product session states live in
 * retryStates and are changed only through UpdateSession, which then copies the session token and
 * expiry into the cached LicenseResult under cacheLock2. A timer under cacheLock sends heartbeats
 * at half the shortest session interval and is disposed once no session states remain. Cache
 * invalidation and both Shutdown overloads clear these caches, and shutdown sends release and
 * deactivate requests through clockGuard. VerifyLiveResponse accepts a panel response only after
 * checking its signature, product key, machine binding and freshness, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Json;
using Licensing;
using IxveLor.Contracts.Licensing;

namespace IxveLor.SDK;

/// <summary>
/// Статический интерфейс к лицензированию IxveLor.
/// </summary>
public static partial class IxveLorLicense
{
    #region Лимиты фич

    /// <summary>
    /// Получить значение лимита фичи.
    /// </summary>
    /// <param name="featureCode">Код фичи (FeatureCode)</param>
    /// <param name="limitCode">Код лимита (например "CONFIGURATIONS", "DEVICES")</param>
    /// <returns>Значение лимита или null если не установлен</returns>
    public static int? GetFeatureLimit(string featureCode, string limitCode)
    {
        // Null or empty codes return null before any lookup, so CheckLimit treats them as having
        // no limit.
        if (string.IsNullOrEmpty(featureCode) || string.IsNullOrEmpty(limitCode))
            return null;

        // With no stored result yet, or a result without a limits map, there is no limit, so
        // CheckLimit passes any value.
        if (latestResult?.FeatureLimits == null)
            return null;

        // The dot form is tried first: featureCode "EXPORT" and limitCode "DEVICES" give
        // "EXPORT.DEVICES". If both forms are present, the dot form wins.
        var key = $"{featureCode}.{limitCode}";
        if (latestResult.FeatureLimits.TryGetValue(key, out var limit))
            return limit;

        // Проверяем формат ":"
        var keyAlt = $"{featureCode}:{limitCode}";
        // The fallback lookup uses the same codes joined by a colon, for example "EXPORT:DEVICES".
        if (latestResult.FeatureLimits.TryGetValue(keyAlt, out var limitAlt))
            return limitAlt;

        // Neither key form is present in the map.
        return null;
    }

    /// <summary>
    /// Проверить не превышен ли лимит.
    /// </summary>
    /// <param name="featureCode">Код фичи</param>
    /// <param name="limitCode">Код лимита</param>
    /// <param name="actualValue">Текущее значение</param>
    /// <returns>True если лимит не превышен или не установлен</returns>
    public static bool CheckLimit(string featureCode, string limitCode, int actualValue)
    {
        // Если лицензия невалидна — все лимиты заблокированы
        if (latestResult is { IsValid: false })
            return false;

        // This line is also reached when latestResult is null, because the property pattern above
        // does not match null. GetFeatureLimit then returns null and the check passes.
        var limit = GetFeatureLimit(featureCode, limitCode);
        if (limit == null)
            return true; // Лимит не установлен = безлимит

        // The bound is inclusive. With a limit of 5, an actual value of 5 passes and 6 fails.
        return actualValue <= limit.Value;
    }

    /// <summary>
    /// Проверить лимит и выполнить действие если OK.
    /// </summary>
    /// <param name="featureCode">Код фичи</param>
    /// <param name="limitCode">Код лимита</param>
    /// <param name="actualValue">Текущее значение</param>
    /// <param name="action">Действие которое нужно выполнить если лимит OK</param>
    /// <param name="onLimitExceeded">Действие при превышении лимита (опционально)</param>
    /// <returns>True если лимит OK и действие выполнено</returns>
    public static bool RequireLimit(string featureCode, string limitCode, int actualValue, Action action, Action<int>? onLimitExceeded = null)
    {
        // CheckLimit returns false both for an invalid license and for an exceeded limit. Both
        // cases go to the failure branch.
        if (CheckLimit(featureCode, limitCode, actualValue))
        {
            // A null action still counts as success and returns true.
            action?.Invoke();
            return true;
        }

        // The limit is looked up again only to report it. With an invalid license and no limit
        // set, the callback receives 0.
        var limit = GetFeatureLimit(featureCode, limitCode);
        onLimitExceeded?.Invoke(limit ?? 0);
        return false;
    }

    /// <summary>
    /// Проверить лимит и выбросить LimitExceededException если превышен.
    /// </summary>
    public static void RequireLimitOrThrow(string featureCode, string limitCode, int actualValue)
    {
        // Fails for the same two reasons as CheckLimit: an invalid stored result or a value above
        // the limit.
        if (!CheckLimit(featureCode, limitCode, actualValue))
        {
            // A missing limit is reported as 0 in the exception. This happens when the license is
            // invalid and no limit is set.
            var limit = GetFeatureLimit(featureCode, limitCode) ?? 0;
            throw new LimitExceededException(featureCode, limitCode, limit, actualValue);
        }
    }

    /// <summary>
    /// Записать расход лимита фичи для продукта по умолчанию.
    /// </summary>
    /// <param name="featureCode">Код фичи.</param>
    /// <param name="limitCode">Код лимита (например CONFIGURATIONS).</param>
    /// <param name="count">Инкремент (по умолчанию 1).</param>
    public static Task<UsageResult> IncrementUsageAsync(
        string featureCode,
        string limitCode,
        int count = 1,
        CancellationToken ct = default)
        => ReportUsageAsync(featureCode, limitCode, ResolveProductKey(), count, ct);

    /// <summary>
    /// Текущее значение счётчика лимита фичи для продукта по умолчанию.
    /// </summary>
    public static Task<int> GetCurrentUsageAsync(
        string featureCode,
        string limitCode,
        CancellationToken ct = default)
        => GetCurrentUsageAsync(featureCode, limitCode, ResolveProductKey(), ct);

    /// <summary>Ключ продукта по умолчанию для статических методов: последний инициализированный.</summary>
    private static string ResolveProductKey()
    {
        // This is the product from the last stored options and may be null when nothing has been
        // initialized.
        var default_key = currentOptions?.ProductKey;
        // With more than one cached product result, the static call cannot tell which product is
        // meant. It logs a masked key and still uses the default.
        if (resultCache.Count > 1)
        {
            WriteDiagnostic($"Usage(static): инициализировано продуктов {resultCache.Count}, " +
                $"вызывающий по статическому входу неотличим — расход уйдёт на {MaskProductKey(default_key ?? string.Empty)} " +
                "(последний Initialize). Продукт-скоупный вход: ForProduct(productKey).IncrementUsageAsync.");
        }
        // A null key is passed on unchanged to the per-product usage calls.
        return default_key;
    }

    #endregion

    #region Защита приложения

    /// <summary>
    /// Выполнить код с проверкой лицензии.
    /// Бросает исключение, если лицензия не валидна.
    /// </summary>
    /// <param name="action">Код для выполнения</param>
    public static void ProtectOrThrow(Action action)
    {
        // ThrowIfBlocked receives the latest result. If it returns without throwing, the action
        // below still runs.
        if (!IsValid)
        {
            LicenseBlocker.ThrowIfBlocked(null, latestResult);
        }

        // A null action is skipped without error.
        action?.Invoke();
    }

    /// <summary>
    /// Выполнить код с проверкой лицензии (функциональный вариант).
    /// </summary>
    /// <typeparam name="T">Тип возвращаемого значения</typeparam>
    /// <param name="action">Код для выполнения</param>
    /// <returns>Результат выполнения</returns>
    public static T? ProtectOrThrow<T>(Func<T> action)
    {
        if (!IsValid)
        {
            LicenseBlocker.ThrowIfBlocked(null, latestResult);
        }

        // A null function yields default(T) instead of throwing.
        return action != null ? action() : default;
    }

    /// <summary>
    /// Выполнить код только если есть фича.
    /// Бросает исключение, если фичи нет.
    /// </summary>
    /// <param name="featureName">Код фичи</param>
    /// <param name="action">Код для выполнения</param>
    public static void RequireFeatureOrThrow(string featureName, Action action)
    {
        // HasFeature is evaluated before the call, and EnsureFeatureAvailable decides from that
        // flag and the latest result whether to throw.
        LicenseVerifier.EnsureFeatureAvailable(featureName, latestResult, HasFeature(featureName));
        action?.Invoke();
    }

    /// <summary>
    /// Выполнить код только если есть фича (функциональный вариант).
    /// </summary>
    /// <typeparam name="T">Тип возвращаемого значения</typeparam>
    /// <param name="featureName">Код фичи</param>
    /// <param name="action">Код для выполнения</param>
    /// <returns>Результат выполнения</returns>
    public static T? RequireFeatureOrThrow<T>(string featureName, Func<T> action)
    {
        // Same check as the void overload. A null function returns default(T).
        LicenseVerifier.EnsureFeatureAvailable(featureName, latestResult, HasFeature(featureName));
        return action != null ? action() : default;
    }

    #endregion

    #region Каналы действий

    /// <summary>Запросить пробную лицензию.</summary>
    public static Task RequestTrialAsync(CancellationToken ct = default)
        => OpenPageAsync("start-trial", ct);

    /// <summary>Перейти в веб-панель.</summary>
    public static Task OpenProductPageAsync(string? section = null, CancellationToken ct = default)
        => OpenPageAsync(section ?? "product", ct);

    #endregion

    #region Обработчики сессиий

    /// <summary>
    /// A null or empty key returns null before the dictionary is touched, because a concurrent
    /// dictionary lookup rejects a null key.
    /// </summary>
    private static CacheEntry? FindSession(string? productKey)
    {
        if (string.IsNullOrEmpty(productKey) || !retryStates.TryGetValue(productKey, out var session))
        {
            return null;
        }

        return session;
    }

    /// <summary>
    /// Token of the product's current session state, or null when the product has none.
    /// </summary>
    internal static string? GetSessionToken(string productKey)
        => FindSession(productKey)?.Key();

    /// <summary>
    /// Deadline of the product's current session state, or null when the product has none.
    /// </summary>
    internal static DateTime? GetSessionExpiry(string productKey)
        => FindSession(productKey)?.Deadline();

    /// <summary>
    /// lastSessionToken is tried before the initialized product key when picking the current
    /// session.
    /// </summary>
    private static CacheEntry? GetCurrentSession()
        => FindSession(lastSessionToken ?? currentOptions?.ProductKey);

    /// <summary>
    /// Mutates the given result in place and returns the same instance. Without a session, both
    /// fields are set to null, so stale session data is cleared.
    /// </summary>
    private static LicenseResult ApplySessionInfo(string productKey, LicenseResult result)
    {
        var session = FindSession(productKey);
        result.SessionToken = session?.Key();
        result.SessionExpiresAt = session?.Deadline();
        return result;
    }

    /// <summary>
    /// Only products that already have a cached result are touched. The lock serializes this with
    /// other code that holds cacheLock2.
    /// </summary>
    private static void RefreshLicenseCacheEntry(string productKey)
    {
        lock (cacheLock2)
        {
            if (resultCache.TryGetValue(productKey, out var result))
            {
                ApplySessionInfo(productKey, result);
            }
        }
    }

    /// <summary>
    /// Заменить или удалить состояние сессии продукта.
    /// Если задано ожидаемое состояние — изменение применяется только пока оно текущее.
    /// </summary>
    private static bool UpdateSession(string productKey, CacheEntry? expected, CacheEntry? replacement, out CacheEntry? previous)
    {
        // Four cases follow. With no expected value, the key is removed or overwritten
        // unconditionally. With an expected value, it is compare-and-remove or compare-and-swap,
        // so a stale caller cannot change a newer state.
        bool updated;
        if (expected == null)
        {
            if (replacement == null)
            {
                // Unconditional removal succeeds only if the key existed, and previous receives
                // the removed entry.
                updated = retryStates.TryRemove(productKey, out previous);
            }
            else
            {
                // The old value is read just before the overwrite so the caller can see what was
                // replaced. previous stays null for a new key.
                retryStates.TryGetValue(productKey, out previous);
                retryStates[productKey] = replacement;
                updated = true;
            }
        }
        else
        {
            // In the conditional case, previous is the expected entry. The KeyValuePair overload
            // removes only if the stored value still equals expected.
            previous = expected;
            updated = replacement == null
                ? retryStates.TryRemove(new KeyValuePair<string, CacheEntry>(productKey, expected))
                : retryStates.TryUpdate(productKey, replacement, expected);
        }

        // A failed conditional update, or removing a missing key, reports false with previous null
        // and leaves the cached result alone.
        if (!updated)
        {
            previous = null;
            return false;
        }

        // After every successful change, the cached LicenseResult picks up the new token and
        // expiry, or nulls after a removal.
        RefreshLicenseCacheEntry(productKey);
        return true;
    }

    /// <summary>
    /// Lock-free add. The loop reads the current delegate, builds a combined one, and retries if
    /// another thread replaced the field in the meantime. Delegates are immutable, so each attempt
    /// builds a new list.
    /// </summary>
    public static event EventHandler<SessionExpiredEventArgs>? SessionExpired
    {
        add
        {
            EventHandler<SessionExpiredEventArgs>? current;
            EventHandler<SessionExpiredEventArgs>? updated;
            do
            {
                current = sessionExpiredHandler;
                updated = (EventHandler<SessionExpiredEventArgs>?)Delegate.Combine(current, value);
            }
            while (Interlocked.CompareExchange(ref sessionExpiredHandler, updated, current) != current);
        }
        // Same compare-and-swap loop for removal. Removing a handler that is not subscribed leaves
        // the list unchanged.
        remove
        {
            EventHandler<SessionExpiredEventArgs>? current;
            EventHandler<SessionExpiredEventArgs>? updated;
            do
            {
                current = sessionExpiredHandler;
                updated = (EventHandler<SessionExpiredEventArgs>?)Delegate.Remove(current, value);
            }
            while (Interlocked.CompareExchange(ref sessionExpiredHandler, updated, current) != current);
        }
    }

    /// <summary>Событие после получения или восстановления активной сессии.</summary>
    public static event EventHandler<SessionAcquiredEventArgs>? SessionAcquired
    {
        // Same lock-free compare-and-swap loop as SessionExpired, applied to
        // sessionAcquiredHandler.
        add
        {
            EventHandler<SessionAcquiredEventArgs>? current;
            EventHandler<SessionAcquiredEventArgs>? updated;
            do
            {
                current = sessionAcquiredHandler;
                updated = (EventHandler<SessionAcquiredEventArgs>?)Delegate.Combine(current, value);
            }
            while (Interlocked.CompareExchange(ref sessionAcquiredHandler, updated, current) != current);
        }
        // Removal loop, retried until no other thread changed the handler field between read and
        // swap.
        remove
        {
            EventHandler<SessionAcquiredEventArgs>? current;
            EventHandler<SessionAcquiredEventArgs>? updated;
            do
            {
                current = sessionAcquiredHandler;
                updated = (EventHandler<SessionAcquiredEventArgs>?)Delegate.Remove(current, value);
            }
            while (Interlocked.CompareExchange(ref sessionAcquiredHandler, updated, current) != current);
        }
    }

    /// <summary>
    /// Занять место конкуренции (session) для приложения.
    /// Вызывайте при старте приложения.
    /// </summary>
    /// <param name="clientInfo">Опциональная информация о клиенте (hostname, ОС).</param>
    /// <param name="ct">Отмена операции.</param>
    public static Task<SessionResult> AcquireSessionAsync(
        string? clientInfo = null,
        CancellationToken ct = default)
        => StartSessionAsync(ResolveAcquireProductKey(), clientInfo, ct);

    /// <summary>
    /// Продукт для статического AcquireSession: инициализированный, если он Concurrent,
    /// иначе единственный Concurrent-продукт.
    /// </summary>
    private static string ResolveAcquireProductKey()
    {
        // Prefers the initialized product if its stored result is Concurrent, and only then scans
        // all cached results.
        var productKey = currentOptions?.ProductKey;
        if (!string.IsNullOrEmpty(productKey) &&
            GetStoredResult(productKey)?.LicenseMode == LicenseMode.Concurrent)
        {
            return productKey;
        }

        // Counts Concurrent results and remembers the last one seen. For example, three cached
        // products of which one is Concurrent yield that one key.
        string? candidate = null;
        var concurrentCount = 0;
        foreach (var entry in resultCache)
        {
            if (entry.Value?.LicenseMode == LicenseMode.Concurrent)
            {
                concurrentCount++;
                candidate = entry.Key;
            }
        }

        if (concurrentCount == 1)
        {
            return candidate;
        }

        // Two or more Concurrent products make the choice ambiguous. A diagnostic is written, and
        // the fallback below is used.
        if (concurrentCount > 1)
        {
            WriteDiagnostic("AcquireSession(static): обнаружено несколько Concurrent-продуктов — вызов неоднозначен. Используйте ForProduct(productKey).AcquireSessionAsync.");
        }

        // The fallback is the initialized product, which may be null or not Concurrent.
        return productKey;
    }

    private static void EnsureSession(string productKey)
    {
        // An existing session state is kept untouched.
        if (FindSession(productKey) != null)
        {
            return;
        }

        // Uses the unconditional set path of UpdateSession, so the cached result is refreshed from
        // the new entry as well.
        UpdateSession(productKey, null, new CacheEntry(null, null, 60, 0L, true), out _);
    }

    /// <summary>
    /// Освободить место (session) — вызывайте при закрытии приложения.
    /// </summary>
    public static Task ReleaseSessionAsync(CancellationToken ct = default)
        => ReleaseSessionAsync(lastSessionToken ?? currentOptions?.ProductKey, ct);

    /// <summary>Освободить место и получить техническую информацию о результате release.</summary>
    public static Task<SessionReleaseResult> ReleaseSessionWithResultAsync(CancellationToken ct = default)
        => StartReleaseSessionWithResult(lastSessionToken ?? currentOptions?.ProductKey, ct);

    /// <summary>
    /// Ручная отправка heartbeat. Обычно не требуется — SDK шлёт их автоматически.
    /// </summary>
    public static Task<bool> SendSessionHeartbeatAsync(CancellationToken ct = default)
        => SendHeartbeat(lastSessionToken ?? currentOptions?.ProductKey, ct);

    /// <summary>
    /// Used by the public heartbeat method with the key resolved from lastSessionToken first, then
    /// the initialized product.
    /// </summary>
    internal static Task<bool> SendHeartbeat(string productKey, CancellationToken ct)
        => StartSendHeartbeat(productKey, false, ct);
    #endregion

    #region Управление heartbeat

    /// <summary>
    /// Запустить heartbeat с адаптивным интервалом.
    /// Интервал = min(интервалов сессий) / 2, но не менее 1 сек.
    /// </summary>
    private static void EnsureHeartbeatTimer()
    {
        // cacheLock guards refreshTimer and sessionLifetime. StopHeartbeat and StopHeartbeatIfIdle
        // take the same lock.
        lock (cacheLock)
        {
            // Находим минимальный интервал среди всех сессий (по умолчанию 60 сек)
            var minInterval = int.MaxValue;
            foreach (var state in retryStates)
            {
                // Sticky session states do not affect the interval.
                if (!state.Value.IsSticky())
                {
                    minInterval = Math.Min(minInterval, state.Value.IntervalSeconds());
                }
            }

            // With no non-sticky sessions, 60 seconds is used. The minimum is then halved and
            // clamped to at least 1 second: a 45 s minimum gives 22.5 s, and 1 s gives 0.5 s,
            // raised to 1 s.
            if (minInterval == int.MaxValue)
                minInterval = 60;

            // Половина интервала
            var heartbeatInterval = TimeSpan.FromSeconds(Math.Max(1, minInterval / 2.0));

            if (refreshTimer == null)
            {
                // The callback discards the returned task, and the first tick comes one interval
                // after creation. sessionLifetime records the active period so later calls can
                // detect a change.
                refreshTimer = new Timer(
                    state => _ = ChunkHeartbeatAsync(),
                    null,
                    heartbeatInterval,
                    heartbeatInterval);
                sessionLifetime = heartbeatInterval;

                WriteDiagnostic($"Heartbeat started, tick {heartbeatInterval.TotalSeconds:F0}s");
                // A newly created timer already has the computed period, so no change check is
                // needed.
                return;
            }

            // Change with a zero due time fires a heartbeat at once, then repeats at the new
            // period.
            if (heartbeatInterval != sessionLifetime)
            {
                // Обновляем интервал, если изменился
                refreshTimer.Change(TimeSpan.Zero, heartbeatInterval);
                sessionLifetime = heartbeatInterval;
            }
        }
    }

    /// <summary>
    /// Вызвать подписчиков события по одному, изолируя каждого: исключение одного
    /// подписчика записывается в лог и не прерывает остальных.
    /// </summary>
    internal static void RaiseEventSafely<TArgs>(EventHandler<TArgs>? handler, TArgs args, string eventName)
    {
        // No subscribers means nothing is invoked.
        if (handler == null) return;
        // Each subscriber is called separately with a null sender, since the events are static.
        foreach (var d in handler.GetInvocationList())
        {
            try
            {
                ((EventHandler<TArgs>)d)(null, args);
            }
            catch (Exception ex)
            {
                // The failing subscriber is identified by its method's declaring type and name in
                // the diagnostic.
                var m = d.Method;
                WriteDiagnostic($"{eventName}: подписчик {m.DeclaringType?.FullName}.{m.Name} бросил {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private static void StopHeartbeat()
    {
        // The timer is detached under the lock but disposed outside it, so Dispose never runs
        // while cacheLock is held. A callback already running may still finish.
        Timer? timerToDispose;
        lock (cacheLock)
        {
            timerToDispose = refreshTimer;
            refreshTimer = null;
            sessionLifetime = TimeSpan.Zero;
        }

        if (timerToDispose != null)
        {
            timerToDispose.Dispose();
            WriteDiagnostic("Heartbeat stopped");
        }
    }

    /// <summary>
    /// Сбросить выбранный продукт, только если выбран именно переданный.
    /// </summary>
    private static void ClearActiveProduct(string productKey)
    {
        // The comparison ignores case. CompareExchange clears the field only if it still holds the
        // value read here, so a value set concurrently by another thread survives.
        var current = lastSessionToken;
        if (current != null && string.Equals(current, productKey, StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.CompareExchange(ref lastSessionToken, null, current);
        }
    }

    private static void StopHeartbeatIfIdle()
    {
        Timer? timerToDispose = null;
        lock (cacheLock)
        {
            // The timer is stopped only when no session state is left for any product.
            if (retryStates.IsEmpty)
            {
                timerToDispose = refreshTimer;
                refreshTimer = null;
                sessionLifetime = TimeSpan.Zero;
            }
        }

        if (timerToDispose != null)
        {
            timerToDispose.Dispose();
            WriteDiagnostic("Heartbeat stopped: no sessions left");
        }
    }

    private static void ExpireSession(string productKey, CacheEntry expected, string reason, string message)
    {
        // Conditional removal expires only the exact entry the caller observed. A late expiry for
        // a replaced or already removed session is logged and ignored.
        if (!UpdateSession(productKey, expected, null, out _))
        {
            WriteDiagnostic("Session expired (" + reason + ") for a session that is no longer current — ignored");
            return;
        }

        WriteDiagnostic($"Session expired for {MaskProductKey(productKey)}: {reason} - {message}");
        // Removal and timer shutdown happen before the event, so subscribers already see no
        // session for the product.
        StopHeartbeatIfIdle();

        // Subscriber exceptions are logged per handler and do not stop the other subscribers.
        RaiseEventSafely(sessionExpiredHandler, new SessionExpiredEventArgs(reason, message, productKey), "SessionExpired");
    }
    #endregion

    #region Кэш и инвалидация

    /// <summary>
    /// Проверить версию кэша при подключении.
    /// Если версии различаются — инвалидировать локальный кэш.
    /// </summary>
    /// <param name="serverCacheVersion">Версия кэша с сервера.</param>
    /// <returns>True если кэш был инвалидирован.</returns>
    public static bool CheckAndUpdateCacheVersion(long serverCacheVersion)
    {
        // Compares the stored version with the server value cast to int. With local 3 and server
        // 4, the local version becomes 4, caches are cleared, and true is returned. Equal values
        // return false.
        var localVersion = cacheVersion;
        if (localVersion != (int)serverCacheVersion)
        {
            WriteDiagnostic($"Cache version mismatch: local={localVersion}, server={serverCacheVersion}. Invalidating local cache.");
            cacheVersion = (int)serverCacheVersion;
            ClearLocalCache();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Очистить локальный кэш.
    /// </summary>
    public static void ClearLocalCache()
    {
        WriteDiagnostic("ClearLocalCache called");
        // The initialized product is evicted from the offline cache first, if both exist.
        if (currentOptions != null && offlineCache != null)
        {
            offlineCache.Evict(currentOptions.ProductKey);
        }

        // Keys are copied before clearing, and optionsCache itself is kept, so products stay
        // initialized and their keys are passed to the cleanup below.
        var everReleased = new List<string>(optionsCache.Keys);

        // Without a latest result, limit checks find no limits and pass until a new result is
        // stored.
        latestResult = null;
        // Keys returns a snapshot, so removing entries inside the loop is allowed. Each product is
        // dropped from the result, pending and bundle caches and from the offline cache.
        foreach (var productKey in resultCache.Keys)
        {
            resultCache.TryRemove(productKey, out _);
            offlineCache?.Evict(productKey);
            pendingByProduct.TryRemove(productKey, out _);
            bundleCache.TryRemove(productKey, out _);
        }

        WriteDiagnostic("Local cache cleared");

        // Cleanup runs only when some product was initialized and clockGuard exists. Its task is
        // not awaited.
        if (everReleased.Count > 0 && clockGuard != null)
        {
            _ = StartCacheCleanup(everReleased);
        }
    }
    #endregion

    #region Shutdown / очистка

    /// <summary>
    /// Освободить ресурсы и сессии.
    /// Вызывать при выходе из приложения.
    /// </summary>
    public static void Shutdown()
    {
        // syncRoot serializes both Shutdown overloads.
        lock (syncRoot)
        {
            // The heartbeat timer is stopped before release requests are built, so no new ticks
            // start during teardown.
            StopHeartbeat();

            // Requests are sent only while initialized and with a live clockGuard. Otherwise the
            // state is just reset.
            if (initialized && clockGuard != null)
            {
                var requests = new List<global::Licensing.LicenseRequest>();
                // One ReleaseSession request is built per session state that has a non-empty
                // token. States without a token send nothing.
                foreach (var state in retryStates)
                {
                    var token = state.Value.Key();
                    if (!string.IsNullOrEmpty(token))
                    {
                        requests.Add(new global::Licensing.LicenseRequest { RequestType = MemberVisibility.ReleaseSession, ProductKey = state.Key, SessionToken = token });
                    }
                }

                // The instance key in lastProductKey is sent as PluginInstanceId for deactivation.
                if (lastProductKey != null)
                {
                    requests.Add(new global::Licensing.LicenseRequest { RequestType = MemberVisibility.DeactivateSession, PluginInstanceId = lastProductKey });
                }

                SendShutdownCommands(clockGuard, requests);
            }

            // Runs whether or not requests were sent, so every cache and session is cleared and
            // initialized becomes false.
            ResetState();
        }
    }

    public static void Shutdown(string productKey)
    {
        lock (syncRoot)
        {
            // A null or empty key is ignored, and nothing is released.
            if (string.IsNullOrEmpty(productKey))
            {
                return;
            }

            resultCache.TryRemove(productKey, out _);
            pendingByProduct.TryRemove(productKey, out _);
            bundleCache.TryRemove(productKey, out _);
            optionsCache.TryRemove(productKey, out _);
            // The removed pathCache value is later sent as the PluginInstanceId to deactivate.
            pathCache.TryRemove(productKey, out var instanceKey);
            // Unconditional removal. state receives the removed session so its token can be
            // released below.
            UpdateSession(productKey, null, null, out var state);
            // lastSessionToken is cleared only if it names this product.
            ClearActiveProduct(productKey);
            // The timer keeps running while other products still have session states.
            StopHeartbeatIfIdle();

            if (initialized && clockGuard != null)
            {
                var requests = new List<global::Licensing.LicenseRequest>();
                var sessionToken = state?.Key();
                if (!string.IsNullOrEmpty(sessionToken))
                {
                    requests.Add(new global::Licensing.LicenseRequest { RequestType = MemberVisibility.ReleaseSession, ProductKey = productKey, SessionToken = sessionToken });
                }

                if (instanceKey != null)
                {
                    requests.Add(new global::Licensing.LicenseRequest { RequestType = MemberVisibility.DeactivateSession, PluginInstanceId = instanceKey });
                }

                SendShutdownCommands(clockGuard, requests);
            }

            // Removing the last initialized product triggers a full reset.
            if (optionsCache.IsEmpty)
            {
                StopHeartbeat();
                ResetState();
                return;
            }

            // Оставшийся продукт становится текущим.
            foreach (var next in optionsCache)
            {
                // The first remaining product from the enumeration becomes current. Concurrent
                // dictionary enumeration order is not defined, so which one is picked is
                // unspecified. latestResult is null if that product has no cached result.
                currentOptions = next.Value;
                resultCache.TryGetValue(next.Key, out var result);
                latestResult = result;
                pathCache.TryGetValue(next.Key, out var key);
                lastProductKey = key;
                break;
            }
        }
    }

    private static void ResetState()
    {
        // Cancellation sources are cancelled before disposal so pending work sees the
        // cancellation, then set to null.
        launchCancellation?.Cancel();
        launchCancellation?.Dispose();
        launchCancellation = null;

        refreshCancellation?.Cancel();
        refreshCancellation?.Dispose();
        refreshCancellation = null;

        // clockGuard and envelopeVerifier are disposed. offlineCache and panelCache are only set
        // to null.
        clockGuard?.Dispose();
        envelopeVerifier?.Dispose();
        clockGuard = null;
        offlineCache = null;
        envelopeVerifier = null;
        panelCache = null;

        latestResult = null;
        currentOptions = null;
        lastProductKey = null;

        initialized = false;
        // A fresh TaskCompletionSource lets a later initialization complete it again.
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the completing
        // thread.
        pendingResult = new TaskCompletionSource<LicenseResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        resultCache.Clear();
        pendingByProduct.Clear();
        bundleCache.Clear();
        optionsCache.Clear();
        pathCache.Clear();

        // Result caches are cleared above, so the refresh inside UpdateSession finds no entry to
        // update. Keys are copied first because removal happens in the loop.
        foreach (var productKey in new List<string>(retryStates.Keys))
            UpdateSession(productKey, null, null, out _);
        // Cleared after every session state is gone.
        lastSessionToken = null;
    }
    #endregion

    #region Проверка ответов панели

    /// <summary>
    /// Проверить подпись ответа панели, его привязку к продукту и машине и свежесть.
    /// </summary>
    /// <returns>Результат лицензии или null, если ответ отклонён.</returns>
    private static LicenseResult? VerifyLiveResponse(
        string productKey,
        LicenseResponse response,
        ILicenseLogger? logger,
        out string extractDiagnosis,
        out IReadOnlyList<FeatureKey>? extractedFeatureKeys,
        out IReadOnlyList<string> extractedFeatures,
        out DateTime? extractedCacheExpireAt,
        out bool? signedIsValid,
        out string? signedErrorCode)
    {
        // Outputs are preset to rejection defaults before any check. Only three diagnosis values
        // are assigned in this method, and every later rejection except the unbound-machine case
        // reports SIGNATURE_INVALID.
        extractDiagnosis = "SIGNATURE_MISSING";
        extractedFeatureKeys = null;
        extractedFeatures = emptyFeatureList;
        extractedCacheExpireAt = null;
        signedIsValid = null;
        signedErrorCode = null;

        // A missing payload or signature rejects the response with SIGNATURE_MISSING.
        if (string.IsNullOrEmpty(response.SignedPayload) || string.IsNullOrEmpty(response.Signature))
        {
            WriteDiagnostic("Live response for " + MaskProductKey(productKey) + " carries no signature — fail-closed (SIGNATURE_MISSING)");
            return null;
        }

        extractDiagnosis = "SIGNATURE_INVALID";
        // Without an envelope verifier, the response is also rejected.
        if (envelopeVerifier == null || !envelopeVerifier.Validate(response.SignedPayload, response.Signature, response.KeyVersion))
        {
            logger?.Warning("Live IPC response signature verification failed (not central / corrupted / tampered)");
            WriteDiagnostic($"Live response signature verification FAILED for {MaskProductKey(productKey)} (keyVersion={response.KeyVersion})");
            return null;
        }

        LicenseRecord? payload;
        try
        {
            // Any deserialization exception is caught and turned into a rejection.
            payload = JsonSerializer.Deserialize<LicenseRecord>(response.SignedPayload, jsonOptions);
        }
        catch (Exception ex)
        {
            WriteDiagnostic("Failed to deserialize verified live payload: " + ex.Message);
            return null;
        }

        if (payload is null)
        {
            WriteDiagnostic("Verified live payload for " + MaskProductKey(productKey) + " deserialized to null");
            return null;
        }

        // Подпись сама по себе не привязывает ответ к запросу —
        // сверяем ProductKey, чтобы подлинный ответ нельзя было подставить для другого продукта.
        if (!string.Equals(payload.ProductKey, productKey, StringComparison.Ordinal))
        {
            // This comparison is ordinal and case-sensitive, unlike the fingerprint comparison
            // below.
            logger?.Warning("Verified live payload ProductKey mismatch for " + MaskProductKey(productKey) + " — rejecting (possible replay)");
            WriteDiagnostic("Verified live payload ProductKey mismatch for " + MaskProductKey(productKey) + " — rejecting");
            return null;
        }

        // machineId may be null, in which case only the stable-fingerprint path below can match.
        var machineId = ResolveMachineId();
        var probeFailed = false;
        // Whether machine binding is enforced is decided from the signed validity and binding
        // mode.
        var bindingEnforced = LicenseValidator.IsEnforced(payload.IsValid, payload.BindingMode);
        bool machineMatches;
        if (!bindingEnforced)
        {
            // Without enforcement, a payload with no fingerprint is accepted, or one whose
            // fingerprint equals the local id, ignoring case.
            machineMatches = string.IsNullOrEmpty(payload.MachineFingerprint) ||
                machineId != null && string.Equals(payload.MachineFingerprint, machineId, StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            try
            {
                // With enforcement, the fingerprint must equal the local id, or the
                // stable-fingerprint validation must report valid. A ProbeException is treated as
                // a failed probe, not a mismatch.
                machineMatches = machineId != null && string.Equals(payload.MachineFingerprint, machineId, StringComparison.OrdinalIgnoreCase) ||
                    panelCache != null && cache.ValidateKey(payload.MachineFingerprint, payload.StableFingerprint).IsValid;
            }
            catch (ProbeException)
            {
                probeFailed = true;
                machineMatches = false;
            }
        }

        if (!machineMatches)
        {
            // An empty fingerprint or a failed probe gives the temporary MACHINE_NOT_IDENTIFIED
            // refusal. A present but different fingerprint is rejected as a mismatch.
            if (string.IsNullOrEmpty(payload.MachineFingerprint) || probeFailed)
            {
                extractDiagnosis = "MACHINE_NOT_IDENTIFIED";
                logger?.Warning("Verified live payload carries no machine binding the SDK can verify for " + MaskProductKey(productKey) + " — temporary refusal, will retry");
                WriteDiagnostic("Live payload unbound/unmeasured for " + MaskProductKey(productKey) + " — MACHINE_NOT_IDENTIFIED (temporary)");
                return null;
            }

            logger?.Warning("Verified live payload MachineFingerprint mismatch for " + MaskProductKey(productKey) + " — rejecting (possible replay)");
            WriteDiagnostic("Verified live payload MachineFingerprint mismatch for " + MaskProductKey(productKey) + " — rejecting");
            return null;
        }

        // Signed validity and error code are exposed only after the binding check passes.
        signedIsValid = payload.IsValid;
        signedErrorCode = payload.ErrorCode;

        // The issue time comes from the signed SignedAtUtc if set, else the response's SignedAt,
        // else the current UTC time.
        var hasIssuedAt = payload.SignedAtUtc != default;
        var issuedAt = hasIssuedAt ? payload.SignedAtUtc : response.SignedAt ?? DateTime.UtcNow;
        var freshness = cache.CheckTimestamp(issuedAt);

        // Expiry is the later of SignedAtUtc plus MaxOfflineAge and CacheValidUntil. A null
        // CacheValidUntil becomes MinValue, so the first term wins. Without a signed issue time,
        // there is no expiry.
        DateTime? cacheExpireAt = hasIssuedAt
            ? MaxDateTime(payload.SignedAtUtc.Add(LicenseValidator.MaxOfflineAge), payload.CacheValidUntil ?? DateTime.MinValue)
            : null;
        var cacheStillValid = cacheExpireAt.HasValue && cacheExpireAt.Value > DateTime.UtcNow;
        // Grace counts as fresh enough to extract data but not as acceptable, which the check
        // below requires.
        var freshEnough = freshness.IsAcceptable || freshness.Status == ResultKind.Grace;

        // Extraction runs before the freshness rejection, so in Grace the outputs are filled even
        // though null is returned. An invalid payload yields no features, and feature keys need
        // enforced binding plus an unexpired cache.
        if (hasIssuedAt && freshEnough)
        {
            extractedFeatures = payload.IsValid ? payload.Features ?? Array.Empty<string>() : Array.Empty<string>();
            extractedCacheExpireAt = cacheExpireAt;
            extractedFeatureKeys = bindingEnforced && cacheStillValid ? ExtractFeatureKeys(payload) : emptyBundles;
        }

        // A non-acceptable freshness result, Grace included, rejects the response.
        if (!freshness.IsAcceptable)
        {
            logger?.Warning($"Verified live payload freshness check failed for {MaskProductKey(productKey)}: {freshness.Status}");
            WriteDiagnostic($"Verified live payload freshness check failed for {MaskProductKey(productKey)} ({freshness.Status}) — rejecting");
            return null;
        }

        // Reached only after signature, product, binding and freshness all pass.
        return ToLicenseResult(payload, response);
    }

    /// <summary>
    /// When both values are equal, the second is returned.
    /// </summary>
    private static DateTime MaxDateTime(DateTime first, DateTime second)
        => first > second ? first : second;

    /// <summary>
    /// Ключи фич из подписанного ответа: только для разрешённых фич и с корректным Base64-материалом.
    /// </summary>
    internal static IReadOnlyList<FeatureKey> ExtractFeatureKeys(LicenseRecord payload)
    {
        // An invalid payload, or one missing either keys or granted features, yields the shared
        // empty list.
        if (!payload.IsValid || payload.FeatureKeys == null || payload.FeatureKeys.Count == 0 ||
            payload.Features == null || payload.Features.Length == 0)
        {
            return emptyBundles;
        }

        var keys = new List<FeatureKey>(payload.FeatureKeys.Count);
        foreach (var entry in payload.FeatureKeys)
        {
            // Entries missing a feature, key id or material are skipped.
            if (string.IsNullOrEmpty(entry.Feature) || string.IsNullOrEmpty(entry.Kid) || string.IsNullOrEmpty(entry.Material))
            {
                continue;
            }

            // Only keys for granted features are kept, matched ignoring case. Features ["Export"]
            // admits an entry for "EXPORT".
            if (!payload.Features.Contains(entry.Feature, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            byte[] material;
            try
            {
                // Material that is not valid Base64 is skipped silently rather than failing the
                // whole extraction.
                material = Convert.FromBase64String(entry.Material);
            }
            catch (FormatException)
            {
                continue;
            }

            keys.Add(new FeatureKey(entry.Feature, entry.Kid, material));
        }

        // The result may be an empty new list if every entry was skipped.
        return keys;
    }
    #endregion
}
