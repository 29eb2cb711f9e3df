using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;
using IxveLor.Contracts.Manifests;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.Installation.Installers;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Network;
using IxveLor.Infrastructure.SdkGateway;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.SharedSettings;
using IxveLor.Infrastructure.Validation;
using IxveLor.Infrastructure.Wpf.Views;
using IxveLor.Platform.Security;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Самообновление панели: фоновая проверка раз в <see cref="CheckInterval"/>, ручная проверка,
/// предложение обновления, скачка установщика в папку сессии (с докачкой после обрыва), сверка
/// SHA-256 и подписи релиза ключом из <see cref="ManifestSigningPublicKeyCache"/> (пин по отпечатку),
/// запуск msiexec и перезапуск панели через <see cref="UpdateRelauncher"/>.
/// Пакет, подпись которого не сверилась, не устанавливается.
/// </summary>
public sealed partial class AppUpdateChecker : IDisposable
{
    /// <summary>Интервал фоновой проверки.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(30);

    /// <summary>Первая фоновая проверка — вскоре после запуска.</summary>
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);

    /// <summary>Скачанные сессии старше суток — мусор.</summary>
    private static readonly TimeSpan StaleSessionAge = TimeSpan.FromDays(1);

    /// <summary>
    /// One first try plus up to three resumptions, waiting 1 s, 2 s and 4 s between them
    /// (RetryBackoff).
    /// </summary>
    private const int MaxDownloadAttempts = 4;

    private readonly string _appName;
    private readonly string _currentVersion;
    private readonly AppUpdateApiClient _apiClient;
    private readonly Func<ManifestSigningPublicKeyCache?> _keySource;
    private readonly UpdateFileManager _fileManager;
    private readonly HttpMessageHandler? _downloadHandler;
    private readonly IReadOnlyList<string> _allowedHosts;
    private readonly TimeSpan _idleTimeout;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();
    private readonly DeferredUpdateOffer _deferred = new();
    /// <summary>
    /// The latch is a named mutex, so an offer being shown is visible outside this instance.
    /// </summary>
    private readonly UpdateOfferCoordinator _coordinator =
        new(() => UpdateOfferCoordinator.TryAcquireNamedMutex(UpdateOfferCoordinator.SessionLatchName));
    /// <summary>
    /// Guards _deferred, which the loop, the sign-in trigger and the install path all touch.
    /// </summary>
    private readonly object _deferredLock = new();
    private SignInUpdateTrigger? _signInTrigger;
    private Task? _loop;
    /// <summary>
    /// 0 or 1, changed only through Interlocked; 1 while an install runs.
    /// </summary>
    private int _installInProgress;
    private bool _disposed;

    public AppUpdateChecker(
        string appName,
        string currentVersion,
        AppUpdateApiClient apiClient,
        Func<ManifestSigningPublicKeyCache?> keySource,
        UpdateFileManager? fileManager = null,
        HttpMessageHandler? downloadHandler = null,
        IReadOnlyList<string>? allowedHosts = null,
        TimeSpan? downloadIdleTimeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);
        ArgumentNullException.ThrowIfNull(currentVersion);
        ArgumentNullException.ThrowIfNull(apiClient);
        ArgumentNullException.ThrowIfNull(keySource);

        _appName = appName;
        _currentVersion = currentVersion;
        _apiClient = apiClient;
        _keySource = keySource;
        _logger = LoggerFactory.Default.CreateLogger(nameof(AppUpdateChecker));
        // The session root is chosen once, at construction; elevation does not change during the
        // process.
        _fileManager = fileManager ?? new UpdateFileManager(appName, ChooseUpdatesRoot(_logger));
        _downloadHandler = downloadHandler;
        // Without a host list, downloads may come only from hosts derived from the configured API
        // address.
        _allowedHosts = allowedHosts ?? DownloadUrlGuard.BuildAllowedHosts(
            new ApiClientConfiguration { BaseUrl = SharedSettingsManager.GetSettings().ApiBaseUrl });
        // The timeout limits each read, not the whole download.
        _idleTimeout = downloadIdleTimeout ?? TimeSpan.FromSeconds(60);
    }

    /// <summary>Запускает фоновый цикл проверки; повторный вызов ничего не делает.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_loop is not null)
            return;

        // Runs once, before the first check, so sessions older than a day do not pile up.
        _fileManager.CleanupStale(StaleSessionAge, DateTime.UtcNow);
        // Task.Run keeps the first delay and the checks off the caller's thread.
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    /// <summary>Внеочередная проверка после каждого входа.</summary>
    public void AttachSignInTrigger(IAuthStateSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Replaces any earlier trigger, so only one sign-in subscription exists.
        _signInTrigger?.Dispose();
        _signInTrigger = new SignInUpdateTrigger(source, BackgroundCheckAsync, _cts.Token, _logger);
    }

    /// <summary>Есть ли версия новее — без диалогов и установки.</summary>
    public async Task<AppUpdateProbe> ProbeAsync()
    {
        var (info, _) = await QueryAsync(_cts.Token).ConfigureAwait(false);
        if (info is null)
            return AppUpdateProbe.Unknown;
        // Unknown means the server did not answer; that is different from NoneAvailable.
        return IsNewer(info) ? AppUpdateProbe.Available : AppUpdateProbe.NoneAvailable;
    }

    /// <summary>
    /// Ручная проверка: предложение обновления или сообщение, что новее нет / проверка не удалась.
    /// Пауза и пропуск версии здесь не действуют: пользователь спросил сам.
    /// </summary>
    public async Task CheckNowAsync()
    {
        var (info, channel) = await QueryAsync(_cts.Token).ConfigureAwait(false);
        if (info is null)
        {
            Notify("Update_CheckFailed", warning: true);
            return;
        }

        if (!IsNewer(info))
        {
            Notify("Update_UpToDate", warning: false);
            return;
        }

        // Skipped versions and postponement are ignored here, and so is a running AutoCAD. The
        // install gate still checks AutoCAD just before launch.
        await OfferAsync(info, channel, _cts.Token).ConfigureAwait(false);
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // Only cancellation of ct ends the loop. BackgroundCheckAsync swallows other failures, so
        // the loop runs until Dispose.
        try
        {
            await Task.Delay(FirstCheckDelay, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                await BackgroundCheckAsync(ct).ConfigureAwait(false);
                await Task.Delay(NextDelay(), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Пока отложено предложение (ждём закрытия AutoCAD) — опрос не реже
    /// <see cref="DeferredUpdateOffer.MinimumPollInterval"/>; активная пауза, кончающаяся раньше
    /// интервала, сокращает ожидание до её конца.
    /// </summary>
    private TimeSpan NextDelay()
    {
        lock (_deferredLock)
        {
            if (_deferred.HasPending)
                return DeferredUpdateOffer.MinimumPollInterval;
        }

        var state = UpdatePostponeState.FromSettings(UpdateSettingsStorage.Load(), _appName);
        // The value is negative when the pause is already over; LoopDelayFor decides what that
        // means.
        TimeSpan? endsIn = state.UntilUtc is { } until ? until - DateTime.UtcNow : null;
        return UpdatePostponePolicy.LoopDelayFor(CheckInterval, endsIn);
    }

    /// <summary>Фоновая проверка: учитывает пропущенную версию, паузу и работающий AutoCAD.</summary>
    private async Task BackgroundCheckAsync(CancellationToken ct)
    {
        try
        {
            // Отложенное предложение ждёт закрытия AutoCAD без запросов к серверу.
            AppUpdateInfo? info = null;
            lock (_deferredLock)
            {
                if (_deferred.HasPending)
                {
                    info = _deferred.TakeIfAutoCadClosed(AutoCadPresence.IsRunning());
                    if (info is null)
                        return;
                }
            }

            var channel = CurrentChannel();
            // A deferred offer is reused without asking the server. Its channel is the current
            // setting, not the one in force when it was deferred.
            if (info is null)
                (info, channel) = await QueryAsync(ct).ConfigureAwait(false);
            if (info is null || !IsNewer(info))
                return;

            var settings = UpdateSettingsStorage.Load();
            // A required release is offered even if the user skipped that version.
            if (!info.IsRequired && string.Equals(settings.SkippedVersion, info.LatestVersion, StringComparison.OrdinalIgnoreCase))
                return;

            var postpone = UpdatePostponeState.FromSettings(settings, _appName);
            var active = UpdatePostponePolicy.IsActiveFor(postpone, info.LatestVersion, DateTime.UtcNow);
            if (UpdatePostponePolicy.SuppressesOffer(respectPostpone: true, info.IsRequired, active))
                return;

            // Пока работает AutoCAD, предложение не показывается — ждёт его закрытия.
            if (AutoCadPresence.IsRunning())
            {
                lock (_deferredLock)
                {
                    // While an offer is pending, NextDelay polls at MinimumPollInterval instead of
                    // CheckInterval.
                    _deferred.Remember(info, autoCadRunning: true);
                }
                return;
            }

            await OfferAsync(info, channel, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by our own token is rethrown, so LoopAsync can stop.
            throw;
        }
        catch (Exception ex)
        {
            // Фоновая проверка не должна валить процесс; следующий цикл попробует снова.
            _logger.Warning("Фоновая проверка обновлений не удалась: " + ex.Message, ex);
        }
    }

    /// <summary>Ответ сервера для канала из настроек; null — проверка не состоялась.</summary>
    private async Task<(AppUpdateInfo? Info, string Channel)> QueryAsync(CancellationToken ct)
    {
        var channel = CurrentChannel();
        try
        {
            var response = await _apiClient.CheckUpdateAsync(_appName, _currentVersion, channel, ct).ConfigureAwait(false);
            if (!response.IsSuccess || response.Data is null)
            {
                _logger.Warning($"Проверка обновлений: сервер не ответил ({response.StatusCode} {response.ErrorCode})");
                return (null, channel);
            }

            // LastCheckTime is recorded only after a successful answer.
            UpdateSettingsStorage.Update(s => s.LastCheckTime = DateTime.UtcNow, true);
            return (response.Data, channel);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.Warning("Проверка обновлений не удалась: " + ex.Message, ex);
            return (null, channel);
        }
    }

    /// <summary>Deletes the download session that holds a prepared installer.</summary>
    internal bool DiscardInstaller(string installerPath) =>
        _fileManager.TryDeleteSession(Path.GetDirectoryName(installerPath)!);

    internal static string CurrentChannel()
    {
        var stored = UpdateSettingsStorage.Load().Channel;
        // An empty or whitespace channel setting means the default channel.
        return string.IsNullOrWhiteSpace(stored) ? UpdateChannels.Default : stored;
    }

    private bool IsNewer(AppUpdateInfo info) =>
        info.UpdateAvailable && VersionHelper.IsStrictlyNewer(info.LatestVersion, _currentVersion);

    private async Task OfferAsync(AppUpdateInfo info, string channel, CancellationToken ct)
    {
        // Any admission other than Show changes no settings and shows nothing, e.g. while an
        // install is running.
        var admission = _coordinator.TryBegin(Volatile.Read(ref _installInProgress) != 0);
        if (admission != UpdateOfferAdmission.Show)
        {
            _logger.Info("Предложение обновления не показано: " + admission);
            return;
        }

        var choice = UpdateDialogChoice.Later;
        try
        {
            var postpone = UpdatePostponeState.FromSettings(UpdateSettingsStorage.Load(), _appName);
            Prompt(info, UpdatePostponePolicy.RemainingFor(postpone, info.LatestVersion), ref choice);
        }
        finally
        {
            // Ended in finally, so a dialog that throws does not keep the latch held.
            _coordinator.End();
        }

        // Later, which is also the answer when no dialog exists, records nothing.
        switch (choice)
        {
            case UpdateDialogChoice.SkipVersion:
                UpdateSettingsStorage.Update(s => s.SkippedVersion = info.LatestVersion, true);
                break;
            case UpdateDialogChoice.Postpone:
                UpdateSettingsStorage.Update(s =>
                {
                    var state = UpdatePostponePolicy.RecordPostpone(
                        UpdatePostponeState.FromSettings(s, _appName), info.LatestVersion, DateTime.UtcNow);
                    // Postponement is kept per application name.
                    s.Postpones ??= new Dictionary<string, UpdatePostponeState>();
                    s.Postpones[_appName] = state;
                }, true);
                break;
            case UpdateDialogChoice.Install:
                await InstallAsync(info, channel, ct).ConfigureAwait(false);
                break;
        }

        lock (_deferredLock)
        {
            // The deferred offer is dropped unless KeepDeferredAfterClose keeps it.
            if (!UpdateOfferCoordinator.KeepDeferredAfterClose(choice, AutoCadPresence.IsRunning()))
                _deferred.Forget();
        }
    }

    private async Task InstallAsync(AppUpdateInfo info, string channel, CancellationToken ct)
    {
        // A second concurrent install returns at once; the finally block resets the flag.
        if (Interlocked.Exchange(ref _installInProgress, 1) != 0)
            return;

        IUpdateProgressSink? progress = null;
        // Without UI, progress stays null, so every use below is null-conditional.
        OpenProgress(info.LatestVersion, ref progress);
        try
        {
            var prepared = await PrepareInstallerAsync(info, channel, progress, ct).ConfigureAwait(false);
            if (prepared.InstallerPath is null)
            {
                _logger.Warning($"Обновление {info.LatestVersion} отклонено на шаге {prepared.FailedStage}: {prepared.Error}");
                progress?.Fail(prepared.FailedStage, prepared.Error ?? string.Empty);
                return;
            }

            progress?.Stage(UpdateStage.Launching);
            var installer = UpdateInstallGate.LaunchIfAllowed(
                AutoCadPresence.IsRunning, () => StartInstaller(prepared.InstallerPath), out var decision);
            if (installer is null)
            {
                lock (_deferredLock)
                {
                    _deferred.Remember(info, autoCadRunning: true);
                }
                // A null reason key falls back to the AutoCAD key. Localize overwrites the key in
                // place; without the dialogs part, the key itself is shown.
                var reason = decision.ReasonKey ?? UpdateInstallGate.AutoCadRunningKey;
                Localize(reason, ref reason);
                progress?.Fail(UpdateStage.Launching, reason);
                return;
            }

            // Without a process path, no relaunch waiter is spawned, but the panel still exits.
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
            {
                // The waiter receives the installer's process id, the executable and our own
                // process id, and starts the panel again afterwards.
                UpdateRelauncher.SpawnWaiter(installer.Id, exePath, Environment.ProcessId);
            }

            progress?.Relaunch();
            ShutdownForInstaller();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.Error("Установка обновления не удалась: " + ex.Message, ex);
            progress?.Fail(UpdateStage.Launching, ex.Message);
        }
        finally
        {
            // The flag is reset on every path, including after ShutdownForInstaller.
            Interlocked.Exchange(ref _installInProgress, 0);
        }
    }

    /// <summary>Итог подготовки: путь к проверенному установщику или шаг и причина отказа.</summary>
    internal sealed record PreparedInstaller(string? InstallerPath, UpdateStage FailedStage, string? Error);

    /// <summary>
    /// Скачивает установщик в новую папку сессии, сверяет SHA-256 и подпись релиза и переносит
    /// <c>.partial</c> в итоговый <c>.msi</c>. При любом отказе папка сессии удаляется.
    /// </summary>
    internal async Task<PreparedInstaller> PrepareInstallerAsync(
        AppUpdateInfo info, string channel, IUpdateProgressSink? progress, CancellationToken ct)
    {
        // These three checks refuse before any session directory or download exists.
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            return new PreparedInstaller(null, UpdateStage.Downloading, "the release carries no download address");
        if (!VersionHelper.IsValidSha256(info.Sha256))
            return new PreparedInstaller(null, UpdateStage.VerifyingIntegrity, "the release carries no SHA-256");
        if (string.IsNullOrWhiteSpace(info.Signature) || info.SignatureKeyVersion is null)
            return new PreparedInstaller(null, UpdateStage.VerifyingSignature, "the release is not signed");

        // Each install gets a fresh session, so no earlier .partial file is resumed here.
        var session = _fileManager.CreateSession(info.LatestVersion);
        var refusal = await DownloadAndVerifyAsync(info, channel, session, progress, ct).ConfigureAwait(false);
        if (refusal is null)
        {
            // The installer reaches its .msi name only after both the hash check and the signature
            // check pass.
            if (UpdateFileManager.PromoteToFinal(session.PartialPath, session.FinalPath) == PromoteResult.Promoted)
                return new PreparedInstaller(session.FinalPath, UpdateStage.Launching, null);
            refusal = new PreparedInstaller(null, UpdateStage.Launching, "the installer file is locked");
        }

        // Any refusal deletes the session, including the partial download.
        _fileManager.TryDeleteSession(session.Directory);
        return refusal;
    }

    private async Task<PreparedInstaller?> DownloadAndVerifyAsync(
        AppUpdateInfo info, string channel, UpdateSessionPaths session, IUpdateProgressSink? progress, CancellationToken ct)
    {
        progress?.Stage(UpdateStage.Downloading);
        try
        {
            // The URL is non-null here; PrepareInstallerAsync already refused empty ones.
            await DownloadAsync(info.DownloadUrl!, session.PartialPath, info.DownloadSize, progress, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new PreparedInstaller(null, UpdateStage.Downloading, ex.Message);
        }

        progress?.Stage(UpdateStage.VerifyingIntegrity);
        // The hash is checked first. The signature covers version, channel, hash and key version
        // rather than the file bytes, so this check is what ties the file to the signature.
        if (!ChecksumGuard.Matches(session.PartialPath, info.Sha256))
            return new PreparedInstaller(null, UpdateStage.VerifyingIntegrity, "SHA-256 of the download does not match the release");

        progress?.Stage(UpdateStage.VerifyingSignature);
        var cache = _keySource();
        // A missing key source refuses the install; it never skips signature verification.
        if (cache is null)
            return new PreparedInstaller(null, UpdateStage.VerifyingSignature, "no manifest signing key source");

        try
        {
            using var validator = await cache.GetValidatorAsync(ct).ConfigureAwait(false);
            var payload = new AppReleaseSignaturePayload
            {
                Version = info.LatestVersion,
                Channel = channel,
                Sha256 = info.Sha256,
                KeyVersion = info.SignatureKeyVersion!.Value,
            };
            // Only ManifestKeyUnavailableException is turned into a refusal here. Other exceptions
            // reach InstallAsync's handler.
            var result = validator.VerifyAppReleaseSignature(payload, info.Signature!);
            return result.IsValid
                ? null
                : new PreparedInstaller(null, UpdateStage.VerifyingSignature, $"{result.Failure}: {result.ErrorMessage}");
        }
        catch (ManifestKeyUnavailableException ex)
        {
            return new PreparedInstaller(null, UpdateStage.VerifyingSignature, $"{ex.Failure}: {ex.Message}");
        }
    }

    /// <summary>
    /// Качает через <see cref="GuardedDownload"/> в <paramref name="partialPath"/>. Оборванная или
    /// вставшая загрузка продолжается с уже записанного байта (Range); сервер, ответивший на Range
    /// целым файлом, пишет его заново.
    /// </summary>
    private async Task DownloadAsync(string url, string partialPath, long? expectedSize, IUpdateProgressSink? progress, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            // The offset is the current file length, read again on every attempt, so each retry
            // resumes after the bytes already written.
            long offset = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
            try
            {
                // A new client per attempt, because the Range header is set on
                // DefaultRequestHeaders.
                using var client = CreateDownloadClient();
                if (offset > 0)
                    client.DefaultRequestHeaders.Range = new RangeHeaderValue(offset, null);

                using var response = await GuardedDownload.OpenAsync(client, url, _allowedHosts, ct).ConfigureAwait(false);
                // A 416 with the file already at the expected size means the download is complete.
                // Example: expected 5,000,000 bytes with 5,000,000 on disk. With no expected size
                // this never matches, and the 416 becomes a non-resumable error.
                if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && offset == expectedSize)
                    return;
                response.EnsureSuccessStatusCode();

                // A full 200 answer to a Range request rewrites the file from zero;
                // FileMode.Create truncates it.
                var append = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                long done = append ? offset : 0;
                // On a 206, Content-Length counts only the remaining bytes. Example: offset 3 MB
                // plus 2 MB remaining gives a 5 MB total.
                long? total = response.Content.Headers.ContentLength is { } length ? done + length : expectedSize;

                await using var target = new FileStream(partialPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                var buffer = new byte[81920];
                while (true)
                {
                    int read;
                    // A new linked source for each read restarts the idle timer, while cancelling
                    // ct still cancels the read.
                    using (var idle = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        idle.CancelAfter(_idleTimeout);
                        try
                        {
                            read = await source.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            throw new UpdateDownloadStalledException(_idleTimeout, done);
                        }
                    }

                    // The end of the stream finishes the download; its length is not compared
                    // here, and the SHA-256 check catches a short file.
                    if (read == 0)
                        return;
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    progress?.Downloaded(done, total);
                }
            }
            catch (Exception ex) when (attempt < MaxDownloadAttempts && IsResumable(ex, ct))
            {
                _logger.Warning($"Загрузка обновления прервана ({ex.Message}); попытка {attempt + 1} продолжит с записанного");
                await Task.Delay(RetryBackoff.Delay(attempt), ct).ConfigureAwait(false);
            }
        }
    }

    private static bool IsResumable(Exception ex, CancellationToken ct) =>
        !ct.IsCancellationRequested && ex switch
        {
            HttpRequestException http => http.StatusCode is null || (int)http.StatusCode >= 500,
            IOException or TaskCanceledException => true,
            _ => false,
        };

    private HttpClient CreateDownloadClient()
    {
        if (_downloadHandler is not null)
            return new HttpClient(_downloadHandler, disposeHandler: false);

        // GuardedDownload checks every redirect hop itself, so the handler must not follow them.
        var handler = ClientProxy.CreateHandler();
        handler.AllowAutoRedirect = false;
        return new HttpClient(handler);
    }

    /// <summary>
    /// Verb "runas" requires UseShellExecute and asks for elevation. /qn runs silently and
    /// /norestart prevents a reboot. If the elevation prompt is declined, Process.Start throws, and
    /// InstallAsync reports it.
    /// </summary>
    private static Process? StartInstaller(string msiPath) =>
        Process.Start(new ProcessStartInfo
        {
            FileName = "msiexec.exe",
            Arguments = $"/i \"{msiPath}\" /qn /norestart",
            UseShellExecute = true,
            Verb = "runas",
        });

    /// <summary>
    /// Корень сессий: машинный каталог, если процесс повышен и каталог удалось закрыть от
    /// записи пользователей; иначе временный.
    /// </summary>
    private static string ChooseUpdatesRoot(ILogger logger)
    {
        // The machine root is used only when the process is elevated and EnsureMachineOnly reports
        // it fit; otherwise the per-user directory is used.
        var choice = UpdateSessionRoot.Choose(
            Environment.IsPrivilegedProcess,
            UpdateSessionRoot.MachineRoot(),
            UpdateFileManager.DefaultUpdatesDir(),
            EnsureMachineOnly);
        logger.Debug($"Корень сессий обновления: {choice.Directory} ({choice.Reason})");
        return choice.Directory;
    }

    /// <summary>Создаёт каталог с доступом только SYSTEM и администраторам (без наследования).</summary>
    private static SecureDirectoryState EnsureMachineOnly(string path)
    {
        if (!OperatingSystem.IsWindows())
            return SecureDirectoryState.Unfit("not Windows");

        try
        {
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var security = new DirectorySecurity();
            // Inherited entries are removed, so write rights the parent grants users do not reach
            // this directory.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { system, admins })
            {
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }

            var directory = new DirectoryInfo(path);
            if (directory.Exists)
                directory.SetAccessControl(security);
            else
                directory.Create(security);

            // An owner outside SYSTEM and Administrators can still change the access list, so the
            // directory stays usable but the risk is reported.
            var owner = directory.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            string? ownerRisk = owner is not null && (owner == system || owner == admins)
                ? null
                : "владелец каталога — не SYSTEM и не администраторы: " + owner;
            return new SecureDirectoryState(true, null, ownerRisk);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException)
        {
            // Any of these failures makes the directory unfit, and the per-user directory is used
            // instead.
            return SecureDirectoryState.Unfit(ex.Message);
        }
    }

    /// <summary>Ход установки для окна прогресса (в окне — <c>UpdateProgressDialog</c>).</summary>
    internal interface IUpdateProgressSink
    {
        void Stage(UpdateStage stage);
        void Downloaded(long bytesDone, long? totalBytes);
        void Fail(UpdateStage stage, string message);
        void Relaunch();
    }

    // Диалоги — в AppUpdateChecker.Dialogs.cs (только сборка с WPF). Без него предложение не
    // принимается (остаётся «Позже»), окна прогресса нет, а установщик не запускается.
    partial void Notify(string key, bool warning);

    /// <summary>
    /// A partial void method cannot return a value, so results come back through ref. When there is
    /// no implementation the call is removed, and the caller's initial value (Later, null) stands.
    /// </summary>
    partial void Prompt(AppUpdateInfo info, int postponesLeft, ref UpdateDialogChoice choice);

    partial void OpenProgress(string version, ref IUpdateProgressSink? progress);

    partial void Localize(string key, ref string text);

    partial void ShutdownForInstaller();


    /// <summary>
    /// Cancels the loop and the trigger but does not wait for the loop task. End releases the offer
    /// latch if an offer is open.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _cts.Cancel();
        _signInTrigger?.Dispose();
        _signInTrigger = null;
        _coordinator.End();
    }
}
