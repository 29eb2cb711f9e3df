using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Auth;

/// <summary>
/// Переключение процесса на другой сервер подключения (бой / стенд) <b>без его перезапуска</b>.
/// <para>
/// Сеанс уходящего сервера сохраняется в памяти процесса и, если он сохраняемый, в файле слота этого сервера.
/// Сеанс целевого сервера берётся из памяти или из его слота и проверяется на сервере; отклонённый сеанс
/// удаляется, а при недоступности сервера переключение откатывается.
/// </para>
/// <para>
/// На боевом адресе сеанс хранится в основном хранилище, на остальных — в слоте сервера
/// (<see cref="ActiveSessionStorage"/>, <see cref="WritesProductionArtifacts"/>).
/// </para>
/// </summary>
public sealed class AdminServerSwitchService
{
    private readonly AppConfiguration _config;
    private readonly ITokenStorage _primary;
    private readonly Func<string, ITokenStorage> _slotFactory;
    private readonly Action<string> _applyAddress;
    private readonly AuthApiClient _authClient;
    private readonly Func<bool> _isSessionPersisted;
    private readonly Func<TokenData, bool, CancellationToken, Task<AuthResult>> _verifySession;

    /// <summary>Сеансы серверов в памяти процесса, по ключу сервера (<see cref="MemoryKey"/>).</summary>
    private readonly Dictionary<string, ServerMemorySession> _memory = new(StringComparer.Ordinal);

    /// <summary>Маска файлов слота.</summary>
    private const string SlotFilePattern = "auth.admin.server-*.token";

    /// <summary>
    /// Активный адрес процесса. Всё остальное в этом классе спрашивает его, а не <c>EffectiveApi.BaseUrl</c>.
    /// </summary>
    private string _activeUrl;

    /// <summary>
    /// Ушедший сеанс, который можно <b>восстановить</b>.
    /// <c>null</c> — восстанавливать нечего.
    /// </summary>
    private TokenData _previousTokens;
    private bool _previousTokensPersisted;

    /// <summary>
    /// Цель, под которую выполнен вход и ещё не закреплена через <see cref="CompletePendingLogin"/>. <c>null</c> — переключения в полёте нет.
    /// </summary>
    private AdminServerTarget? _pendingLoginTarget;

    /// <summary>
    /// Адрес сервера, с которого мы ушли. На него откатывается переключение.
    /// </summary>
    private string _previousUrl = string.Empty;

    /// <summary>Сервис входа, которому передаётся активное хранилище сеанса.</summary>
    private AuthService _boundService;

    /// <summary>
    /// <paramref name="config"/> только читается; смена адреса выполняется через <paramref name="applyAddress"/>.
    /// </summary>
    public AdminServerSwitchService(
        AppConfiguration config,
        string initialActiveUrl,
        ITokenStorage primary,
        Func<string, ITokenStorage> slotFactory,
        Action<string> applyAddress,
        AuthApiClient authClient,
        Func<bool> isSessionPersisted,
        Func<TokenData, bool, CancellationToken, Task<AuthResult>> verifySession)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _slotFactory = slotFactory ?? throw new ArgumentNullException(nameof(slotFactory));
        _applyAddress = applyAddress ?? throw new ArgumentNullException(nameof(applyAddress));
        _authClient = authClient ?? throw new ArgumentNullException(nameof(authClient));
        _isSessionPersisted = isSessionPersisted ?? throw new ArgumentNullException(nameof(isSessionPersisted));
        _verifySession = verifySession ?? throw new ArgumentNullException(nameof(verifySession));
        _activeUrl = string.IsNullOrWhiteSpace(initialActiveUrl)
            ? throw new ArgumentException("Начальный адрес процесса пуст", nameof(initialActiveUrl))
            : initialActiveUrl;
    }

    // ===================================================================
    // Состояние — только чтение.
    // ===================================================================

    /// <summary>
    /// Адрес целевого сервера. <c>string.Empty</c> и пробелы считаем за <c>null</c>.
    /// </summary>
    public string ServerUrl(AdminServerTarget target) => target switch
    {
        AdminServerTarget.Production => NullIfEmpty(_config.ApiBaseUrlProd),
        AdminServerTarget.Staging => NullIfEmpty(_config.ApiBaseUrlStaging),
        _ => null
    };

    /// <summary>На какой сервер сейчас подключен процесс. <c>null</c> — ни на бой, ни на стенд.</summary>
    public AdminServerTarget? CurrentTarget =>
        SameServer(_activeUrl, ServerUrl(AdminServerTarget.Production)) ? AdminServerTarget.Production
            : SameServer(_activeUrl, ServerUrl(AdminServerTarget.Staging)) ? AdminServerTarget.Staging
            : null;

    /// <summary>
    /// Цель, под которую ожидается вход и которая ещё не подтверждена.
    /// </summary>
    public AdminServerTarget? PendingLoginTarget => _pendingLoginTarget;

    /// <summary>Адрес цели переключения. <c>null</c> — переключения в полёте нет.</summary>
    public string PendingTargetUrl => _pendingLoginTarget is { } pending ? ServerUrl(pending) : null;

    /// <summary>
    /// Хранилище сеанса активного сервера: на бою — основное хранилище, иначе — слот сервера.
    /// </summary>
    public ITokenStorage ActiveSessionStorage =>
        SameServer(_activeUrl, ServerUrl(AdminServerTarget.Production)) ? _primary : Slot(_activeUrl);

    /// <summary>
    /// Активен ли боевой адрес (только тогда пишутся боевые файлы).
    /// </summary>
    public bool WritesProductionArtifacts => SameServer(_activeUrl, ServerUrl(AdminServerTarget.Production));

    /// <summary>
    /// Привязывает сервис входа к активному хранилищу сеанса.
    /// </summary>
    public void BindAuthService(AuthService service)
    {
        _boundService = service ?? throw new ArgumentNullException(nameof(service));
        service.BindSessionStorage(ActiveSessionStorage, WritesProductionArtifacts);
    }

    /// <summary>Перепривязывает сервис входа к активному хранилищу — после смены адреса.</summary>
    private void RebindActive() => _boundService?.BindSessionStorage(
        ActiveSessionStorage,
        WritesProductionArtifacts);

    // ===================================================================
    // Переключение, отмена и возврат.
    // ===================================================================

    /// <summary>
    /// Переключает процесс на <paramref name="target"/> без его перезапуска.
    /// </summary>
    /// <list type="number">
    ///   <item><description>сеанс уходящего сервера сохраняется в памяти и, если он сохраняемый, в слоте этого сервера;</description></item>
    ///   <item><description>применяется адрес цели, хранилище сеанса перепривязывается;</description></item>
    ///   <item><description>берётся сеанс целевого сервера — из памяти процесса, потом из файла слота;</description></item>
    ///   <item><description>сеанс проверяется на сервере: успех — <see cref="AdminServerSwitchOutcome.SwitchedLiveSession"/>,
    ///   сервер недоступен — откат и <see cref="AdminServerSwitchOutcome.RevertedUnreachable"/>,
    ///   иначе сеанс удаляется и нужен вход (<see cref="AdminServerSwitchOutcome.LoginRequired"/>).</description></item>
    /// </list>
    public async Task<AdminServerSwitchResult> BeginSwitchToAsync(AdminServerTarget target, CancellationToken ct = default)
    {
        // Only one switch may be in flight, because a second one would overwrite the rollback
        // address and the saved tokens.
        if (_pendingLoginTarget is not null)
        {
            throw new InvalidOperationException(
                "Предыдущее переключение ещё ждёт входа — завершите его входом или отменой.");
        }

        // An empty or whitespace-only configured address comes back as null from ServerUrl, so a
        // missing target address fails here before any state is touched.
        var targetUrl = ServerUrl(target)
            ?? throw new InvalidOperationException($"Адрес сервера {target} пуст в конфигурации — переключение невозможно.");

        if (SameServer(_activeUrl, targetUrl))
        {
            return new AdminServerSwitchResult(AdminServerSwitchOutcome.None, target);
        }

        // 1) Сеанс уходящего сервера — в память и, если он сохраняемый, в слот этого сервера.
        var previousTokens = ReadLiveTokens();
        if (previousTokens is not null)
        {
            var persisted = _isSessionPersisted();
            // The outgoing session always goes into memory, whether or not it is persisted; only a
            // persisted one is also written to the slot file, so a session that was not persisted
            // never lands on disk.
            _memory[MemoryKey(_activeUrl)] = new ServerMemorySession(previousTokens, persisted);
            if (persisted)
            {
                Slot(_activeUrl).SaveTokens(previousTokens.AccessToken, previousTokens.RefreshToken, previousTokens.ExpiresAt);
            }
        }

        // 2) Запоминаем, куда откатываться, применяем адрес цели и перепривязываем хранилище сеанса.
        _previousTokens = previousTokens;
        // This asks the persistence callback a second time instead of reusing the value read
        // above; when there is no outgoing session it is false.
        _previousTokensPersisted = previousTokens is not null && _isSessionPersisted();
        _previousUrl = _activeUrl;
        // The address is applied before the in-memory active URL and the storage rebinding change,
        // so a throwing callback leaves the active URL and the binding on the old server.
        _applyAddress(targetUrl);
        _activeUrl = targetUrl;
        // Rebinding must follow the change of _activeUrl, since ActiveSessionStorage is computed
        // from it.
        RebindActive();

        // 3) Сеанс целевого сервера: память процесса, потом файл слота.
        var stored = TakeStoredSession(targetUrl);
        if (stored is null)
        {
            // The client must not keep the outgoing server's tokens while it points at the target.
            _authClient.ClearTokens();
            _pendingLoginTarget = target;
            return new AdminServerSwitchResult(AdminServerSwitchOutcome.LoginRequired, target);
        }

        // 4) Проверка сеанса на целевом сервере.
        _authClient.SetTokens(stored.Tokens.AccessToken, stored.Tokens.RefreshToken, RemainingSeconds(stored.Tokens.ExpiresAt));
        // The tokens are loaded into the client before verification, so the check runs against the
        // target with the target's own session.
        var verification = await _verifySession(stored.Tokens, stored.Persisted, ct).ConfigureAwait(false);

        if (verification.IsSuccess && verification.User is not null)
        {
            // This stores the live session as it is after verification, which may hold refreshed
            // tokens, and not the stored copy.
            RememberLiveSession(targetUrl, stored.Persisted);
            _pendingLoginTarget = null;
            // Once the switch succeeds there is nothing to restore, so a later cancel finds no
            // pending target and does nothing.
            _previousTokens = null;
            return new AdminServerSwitchResult(AdminServerSwitchOutcome.SwitchedLiveSession, target);
        }

        if (TransportFailure.IsServerUnreachable(verification.StatusCode, verification.ErrorCode))
        {
            // When the server cannot be reached, the stored session is kept: it is neither removed
            // from memory nor cleared from the slot.
            RevertCore();
            return new AdminServerSwitchResult(AdminServerSwitchOutcome.RevertedUnreachable, target);
        }

        // A rejected session is removed from both memory and the slot, so the next switch to this
        // server goes straight to login.
        _memory.Remove(MemoryKey(targetUrl));
        Slot(targetUrl).ClearTokens();
        _authClient.ClearTokens();
        _pendingLoginTarget = target;
        return new AdminServerSwitchResult(AdminServerSwitchOutcome.LoginRequired, target);
    }

    /// <summary>
    /// Отмена ожидающего входа: вернуть прежний сервер и по возможности восстановить его сеанс.
    /// <para>
    /// Прежний сеанс проверяется на сервере. Если сервер недоступен, возвращается
    /// <see cref="AdminServerCancelOutcome.RestoredUnverified"/>; если сеанс отклонён — он удаляется
    /// (<see cref="AdminServerCancelOutcome.SessionRejected"/>).
    /// </para>
    /// </summary>
    public async Task<AdminServerCancelOutcome> CancelPendingAsync(CancellationToken ct = default)
    {
        if (_pendingLoginTarget is null)
        {
            return AdminServerCancelOutcome.NothingPending;
        }

        // The rollback always happens first, even when the old session later turns out to be
        // rejected; the process stays on the previous address in every case.
        RevertCore();
        _pendingLoginTarget = null;

        if (_previousTokens is null)
        {
            // Прежнего сеанса не было — проверять нечего.
            return AdminServerCancelOutcome.Restored;
        }

        // The flag used here is the one captured when the switch began, not a fresh reading.
        var verification = await _verifySession(_previousTokens, _previousTokensPersisted, ct).ConfigureAwait(false);
        if (verification.IsSuccess && verification.User is not null)
        {
            RememberLiveSession(_previousUrl, _previousTokensPersisted);
            _previousTokens = null;
            return AdminServerCancelOutcome.Restored;
        }

        if (TransportFailure.IsServerUnreachable(verification.StatusCode, verification.ErrorCode))
        {
            // _previousTokens is kept here, so after an unverified restore the saved session still
            // counts as restorable.
            return AdminServerCancelOutcome.RestoredUnverified;
        }

        _memory.Remove(MemoryKey(_previousUrl));
        Slot(_previousUrl).ClearTokens();
        _authClient.ClearTokens();
        _previousTokens = null;
        return AdminServerCancelOutcome.SessionRejected;
    }

    /// <summary>
    /// Возврат на бой после отказа стенда: сеанс текущего сервера удаляется, процесс переходит на боевой адрес.
    /// </summary>
    /// <remarks>
    /// В отличие от <see cref="CancelPendingAsync"/>, сеанс текущего сервера не восстанавливается —
    /// его память и слот зачищаются.
    /// </remarks>
    public async Task<AdminServerSwitchResult> ReturnToProductionAfterStagingDeathAsync(CancellationToken ct = default)
    {
        // The session of the server being left is wiped before the production address is checked,
        // so it is gone even when the method then throws or returns None.
        var deadUrl = _activeUrl;
        _memory.Remove(MemoryKey(deadUrl));
        Slot(deadUrl).ClearTokens();
        _authClient.ClearTokens();

        var prodUrl = ServerUrl(AdminServerTarget.Production)
            ?? throw new InvalidOperationException("Адрес боя пуст в конфигурации — возврат с мёртвого стенда невозможен.");

        if (SameServer(deadUrl, prodUrl))
        {
            return new AdminServerSwitchResult(AdminServerSwitchOutcome.None, AdminServerTarget.Production);
        }

        _applyAddress(prodUrl);
        _activeUrl = prodUrl;
        RebindActive();

        var stored = TakeStoredSession(prodUrl);
        if (stored is null)
        {
            // From here on, cancelling keeps production with no session and does not go back to
            // the server that was wiped.
            _previousUrl = prodUrl;
            _previousTokens = null;
            _pendingLoginTarget = AdminServerTarget.Production;
            return new AdminServerSwitchResult(AdminServerSwitchOutcome.LoginRequired, AdminServerTarget.Production);
        }

        _authClient.SetTokens(stored.Tokens.AccessToken, stored.Tokens.RefreshToken, RemainingSeconds(stored.Tokens.ExpiresAt));
        var verification = await _verifySession(stored.Tokens, stored.Persisted, ct).ConfigureAwait(false);
        if (verification.IsSuccess && verification.User is not null)
        {
            RememberLiveSession(prodUrl, stored.Persisted);
            return new AdminServerSwitchResult(AdminServerSwitchOutcome.SwitchedLiveSession, AdminServerTarget.Production);
        }

        // Бой недоступен — всё равно остаёмся на нём с сохранённым сеансом.
        if (TransportFailure.IsServerUnreachable(verification.StatusCode, verification.ErrorCode))
        {
            // This reports a live session even though it was never verified; the tokens stay in
            // the client.
            return new AdminServerSwitchResult(AdminServerSwitchOutcome.SwitchedLiveSession, AdminServerTarget.Production);
        }

        // Сеанс боя отклонён — удаляем его, нужен новый вход.
        _memory.Remove(MemoryKey(prodUrl));
        Slot(prodUrl).ClearTokens();
        _authClient.ClearTokens();
        _pendingLoginTarget = AdminServerTarget.Production;
        return new AdminServerSwitchResult(AdminServerSwitchOutcome.LoginRequired, AdminServerTarget.Production);
    }

    /// <summary>
    /// Откатить ожидающее переключение, не проверяя сеанс: прежний адрес и прежние токены.
    /// </summary>
    public void AbortPending()
    {
        if (_pendingLoginTarget is null)
        {
            return;
        }

        RevertCore();
        _pendingLoginTarget = null;
        // Unlike a cancel, an abort drops the previous tokens without checking them against the
        // server.
        _previousTokens = null;
    }

    /// <summary>Вход под цель переключения выполнен — переключение закреплено.</summary>
    public void CompletePendingLogin()
    {
        _pendingLoginTarget = null;
        _previousTokens = null;
    }

    // ===================================================================
    // Статика — файлы слотов.
    // ===================================================================

    /// <summary>
    /// Удалить <b>все</b> сохранённые сеансы переключения: память процесса и файлы слотов.
    /// </summary>
    public void ClearAllRunSessions()
    {
        // The memory map is cleared along with the files so that a slot is not revived from memory
        // after its file is deleted.
        _memory.Clear();
        DeleteAllSlotFiles();
    }

    /// <summary>
    /// Ключ сервера для слота: первые 6 байт SHA-256 нормализованного адреса в шестнадцатеричном виде.
    /// </summary>
    public static string SlotKeyFor(string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        // The URL is normalised the same way SameServer compares addresses, so equivalent
        // spellings map to one key. The key is 6 bytes, which is 12 lowercase hex characters.
        var normalized = baseUrl.Trim().TrimEnd('/').ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)), 0, 6).ToLowerInvariant();
    }

    /// <summary>
    /// Путь к файлу слота по ключу сервера.
    /// </summary>
    public static string SlotFilePath(string slotKey, string securityDir = null)
    {
        ArgumentNullException.ThrowIfNull(slotKey);
        // Lowercasing the whole name keeps the file name in line with the lowercase hex key and
        // with SlotFilePattern on case-sensitive file systems.
        return Path.Combine(securityDir ?? SharedPaths.Security, ("auth.admin.server-" + slotKey + ".token").ToLowerInvariant());
    }

    /// <summary>
    /// Кладёт сеанс в слот сервера со сроком 30 минут (для тестов).
    /// </summary>
    public void ParkSessionForTests(string serverUrl, string accessToken, string refreshToken) =>
        Slot(serverUrl).SaveTokens(accessToken, refreshToken, DateTime.UtcNow.AddMinutes(30));

    /// <summary>
    /// Удаляет все файлы слотов в каталоге безопасности.
    /// </summary>
    public static void DeleteAllSlotFiles(string securityDir = null)
    {
        var dir = securityDir ?? SharedPaths.Security;
        if (!Directory.Exists(dir))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(dir, SlotFilePattern))
        {
            TryDelete(file);
        }
    }

    /// <summary>
    /// Удаляет файлы слотов, ключ которых не соответствует ни одному адресу из конфигурации.
    /// Возвращает число удалённых файлов.
    /// </summary>
    public static int RemoveOrphanSlots(AppConfiguration config, string securityDir = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        var dir = securityDir ?? SharedPaths.Security;
        if (!Directory.Exists(dir))
        {
            return 0;
        }

        var knownKeys = new HashSet<string>(StringComparer.Ordinal);
        // Local and custom addresses count as known too, so their slots survive even though this
        // class only switches between production and staging.
        foreach (var url in new[] { config.ApiBaseUrlProd, config.ApiBaseUrlStaging, config.ApiBaseUrlLocal, config.ApiBaseUrlCustom })
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                knownKeys.Add(SlotKeyFor(url));
            }
        }

        var removed = 0;
        var keyPrefix = SlotFileKeyPrefix();
        foreach (var file in Directory.EnumerateFiles(dir, SlotFilePattern))
        {
            var fileKey = Path.GetFileNameWithoutExtension(file);
            // A name with nothing after the prefix gets an empty key, which is never in knownKeys,
            // so that file is deleted.
            var serverKey = fileKey.Length > keyPrefix.Length ? fileKey[keyPrefix.Length..] : string.Empty;

            if (knownKeys.Contains(serverKey))
            {
                continue;
            }

            // Files that are locked or denied are skipped and not counted, so the return value can
            // be lower than the number of orphans found.
            if (TryDelete(file))
            {
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Имя файла слота без ключа и расширения.
    /// </summary>
    private static string SlotFileKeyPrefix()
    {
        // The prefix comes from the same builder as real paths; with an empty key, the name
        // without its extension is "auth.admin.server-".
        var sample = SlotFilePath(string.Empty, string.Empty);
        return Path.GetFileNameWithoutExtension(sample);
    }

    private static bool TryDelete(string file)
    {
        try
        {
            File.Delete(file);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    // ===================================================================
    // Внутренности.
    // ===================================================================

    private ITokenStorage Slot(string serverUrl) => _slotFactory(SlotKeyFor(serverUrl));

    /// <summary>
    /// Memory and slot share one key, so one server's session lives under the same key in both
    /// places.
    /// </summary>
    private static string MemoryKey(string serverUrl) => SlotKeyFor(serverUrl);

    private static bool SameServer(string left, string right) =>
        string.Equals(left?.Trim().TrimEnd('/'), right?.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    private static string NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>Сколько секунд осталось до истечения, не меньше нуля.</summary>
    private static int RemainingSeconds(DateTime expiresAt) => (int)Math.Max(0, (expiresAt - DateTime.UtcNow).TotalSeconds);

    /// <summary>
    /// Сеанс сервера: сначала из памяти процесса, потом из файла слота.
    /// </summary>
    private ServerMemorySession TakeStoredSession(string serverUrl)
    {
        if (_memory.TryGetValue(MemoryKey(serverUrl), out var fromMemory))
        {
            return fromMemory;
        }

        var fromFile = Slot(serverUrl).LoadTokens();
        // A file without an access token counts as no session, so the caller goes to login.
        if (fromFile is null || string.IsNullOrEmpty(fromFile.AccessToken))
        {
            return null;
        }

        // Anything read from a file is persisted by definition, so verifying it keeps writing it
        // back to the slot.
        return new ServerMemorySession(fromFile, Persisted: true);
    }

    /// <summary>Токены текущего сеанса процесса. <c>null</c> — сеанса нет.</summary>
    private static TokenData ReadLiveTokens()
    {
        var session = CurrentUserContext.Current;
        if (string.IsNullOrEmpty(session.AccessToken))
        {
            return null;
        }

        return new TokenData
        {
            AccessToken = session.AccessToken,
            RefreshToken = session.RefreshToken,
            ExpiresAt = session.TokenExpiresAt ?? DateTime.MinValue
        };
    }

    private void RememberLiveSession(string serverUrl, bool persisted)
    {
        var live = ReadLiveTokens();
        if (live is null)
        {
            return;
        }

        _memory[MemoryKey(serverUrl)] = new(live, persisted);

        if (persisted)
        {
            Slot(serverUrl).SaveTokens(live.AccessToken, live.RefreshToken, live.ExpiresAt);
        }
    }

    /// <summary>
    /// Возвращает прежний адрес и прежние токены клиента (или очищает их, если прежнего сеанса не было).
    /// </summary>
    private void RevertCore()
    {
        // _previousUrl starts empty; the callers guard against an empty value by requiring a
        // pending switch, and a pending switch is only set after _previousUrl has been assigned.
        _applyAddress(_previousUrl);
        _activeUrl = _previousUrl;
        RebindActive();

        if (_previousTokens is not null)
        {
            _authClient.SetTokens(_previousTokens.AccessToken, _previousTokens.RefreshToken, RemainingSeconds(_previousTokens.ExpiresAt));
        }
        else
        {
            _authClient.ClearTokens();
        }
    }

    /// <summary>Сеанс сервера в памяти процесса и признак того, что он сохраняемый.</summary>
    private sealed record ServerMemorySession(TokenData Tokens, bool Persisted);
}
