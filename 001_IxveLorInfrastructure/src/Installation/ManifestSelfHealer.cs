using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using Logger = IxveLor.Infrastructure.Logging.ILogger;
using LoggerFactory = IxveLor.Infrastructure.Logging.LoggerFactory;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Самолечение манифеста. Если PackageContents.xml нашего бандла ссылается
/// на модули, которых нет на диске, манифест восстанавливается по данным релиза
/// с сервера. Один завершённый проход на сессию.
/// </summary>
/// <remarks>
/// Выбор пути лечения — только по серверному <c>InstalledProductDto.DistributionType</c>.
/// Для MSI самолечение ничего не делает, <see cref="NeedsReinstall"/> остаётся как есть.
/// </remarks>
public sealed class ManifestSelfHealer
{
    private const string MsiDistributionType = "Installer";

    private readonly Func<ISignalSink> _sink;
    private readonly ManifestRefusedTelemetryDedup _refusedDedup;
    private readonly object _lock = new();
    private readonly HashSet<string> _deferredReported = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _needsReinstall = new(StringComparer.OrdinalIgnoreCase);
    private bool _completed;

    /// <param name="sink">Канал телеметрии; по умолчанию — глобальный.</param>
    /// <param name="refusedDedup">Антидубль REFUSED-сигнала; по умолчанию — эфемерный.</param>
    public ManifestSelfHealer(
        Func<ISignalSink>? sink = null,
        ManifestRefusedTelemetryDedup? refusedDedup = null)
    {
        _sink = sink ?? (() => SignalSink.Current);
        _refusedDedup = refusedDedup ?? new ManifestRefusedTelemetryDedup(null);
    }

    /// <summary>Все приложения сессии — один на процесс.</summary>
    public static ManifestSelfHealer Session { get; } = new();

    /// <summary>Набор <see cref="NeedsReinstall"/> <b>сменился</b>.</summary>
    public event EventHandler? NeedsReinstallChanged;

    /// <summary>
    /// Снимок намерения на текущий момент: slug → <c>REFUSED</c> или <c>INCOMPLETE</c>.
    /// <c>HEALED</c> и <c>DEFERRED</c> сюда не попадают никогда. Пустой — доставать нечего.
    /// </summary>
    public IReadOnlyDictionary<string, string> NeedsReinstall
    {
        get
        {
            lock (_lock)
            {
                return new Dictionary<string, string>(
                    _needsReinstall, StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Проход сессии, идемпотентный. <paramref name="releaseData"/> вернёт
    /// <c>/releases/{releaseId}/data</c> со свежей ссылкой, <paramref name="heal"/> — исход
    /// лечения манифеста по этим данным. Отбор записей — по корню бандла.
    /// </summary>
    /// <remarks>
    /// Исключение на любом шаге по одному приложению (кроме отмены) даёт DEFERRED —
    /// «попробовать в следующем проходе», а не успех.
    /// </remarks>
    public async Task<IReadOnlyList<ManifestHealReport>> RunAsync(
        IReadOnlyList<InstalledProductRecord> records,
        IReadOnlyCollection<InstalledProductDto>? serverInstallations,
        Func<Guid, CancellationToken, Task<InstallationResult<DownloadInfoDto>>> releaseData,
        Func<string, string, DownloadInfoDto, string> heal,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(releaseData);
        ArgumentNullException.ThrowIfNull(heal);

        lock (_lock)
        {
            if (_completed)
            {
                // A second call after a pass that had the server list returns nothing, so each app
                // reports at most once per session from a completed pass.
                return [];
            }

            // Со списком установок проход считается выполненным; без него следующий вызов повторит.
            if (serverInstallations != null)
            {
                // The flag is set before the loop runs, so a concurrent caller cannot start a
                // second full pass; a pass that later throws on cancellation still counts as done.
                _completed = true;
            }
        }

        var reports = new List<ManifestHealReport>();
        foreach (var record in records)
        {
            ct.ThrowIfCancellationRequested();

            var missing = MissingModulesOfOwnBundle(record.InstallPath);
            if (missing.Count == 0)
            {
                continue;
            }

            string? outcome;
            try
            {
                // Runs outside the lock because it awaits network calls; only the snapshot updates
                // below take the lock.
                outcome = await DecideAsync(record, serverInstallations, releaseData, heal, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                Logger().Warning($"LGC-1406: самолечение {record.Slug} отложено: {ex.GetType().Name}", null);
                outcome = "DEFERRED";
            }

            if (outcome == null)
            {
                // Null means MSI distribution: no report, no telemetry, and the reinstall snapshot
                // for that slug is left untouched.
                continue;
            }

            var report = new ManifestHealReport(
                record.Slug, record.ProductId, outcome, missing);
            reports.Add(report);
            Logger().Info(
                $"LGC-1406: манифест {record.Slug}: {outcome}; модулей не было на диске: {missing.Count}");
            Remember(report);
            Signal(report);
        }

        return reports;
    }

    /// <summary>
    /// Модули из PackageContents.xml нашего бандла, которых нет на диске. Чужой бандл,
    /// отсутствие манифеста или сбой его чтения — пустой список.
    /// </summary>
    private static IReadOnlyList<string> MissingModulesOfOwnBundle(string? bundle)
    {
        if (string.IsNullOrWhiteSpace(bundle) || !Directory.Exists(bundle))
        {
            return [];
        }

        // Only bundles classified as ours are inspected, so foreign bundles never produce reports.
        if (ProductBundleEvidence.Classify(bundle) != BundleOrigin.Ours)
        {
            return [];
        }

        var contentsPath = Path.Combine(bundle, "PackageContents.xml");
        try
        {
            return File.Exists(contentsPath)
                ? PackageContentsModules.MissingOnDisk(contentsPath, bundle)
                : [];
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException
            or System.Xml.XmlException)
        {
            // A manifest that cannot be read is treated as having nothing missing, so the app is
            // skipped rather than deferred.
            return [];
        }
    }

    /// <summary>Вердикт по одному приложению; <c>null</c> — нечего чинить.</summary>
    private static async Task<string?> DecideAsync(
        InstalledProductRecord record,
        IReadOnlyCollection<InstalledProductDto>? serverInstallations,
        Func<Guid, CancellationToken, Task<InstallationResult<DownloadInfoDto>>> releaseData,
        Func<string, string, DownloadInfoDto, string> heal,
        CancellationToken ct)
    {
        // Список не пришёл — решать не по чему, попробуем в следующем проходе
        if (serverInstallations == null)
        {
            return "DEFERRED";
        }

        // Сначала по продукту, затем по слагу
        var installation = serverInstallations.FirstOrDefault(i =>
                               record.ProductId != Guid.Empty && i.ProductId == record.ProductId)
                           ?? serverInstallations.FirstOrDefault(i =>
                               string.Equals(i.ProductSlug, record.Slug, StringComparison.OrdinalIgnoreCase));
        // No matching installation, or one without a release, cannot be healed from server data
        // and is final.
        if (installation == null || installation.ReleaseId == Guid.Empty)
        {
            return "REFUSED";
        }

        // MSI — не наше дело: никакого обращения в сеть
        if (string.Equals(installation.DistributionType, MsiDistributionType, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var data = await releaseData(installation.ReleaseId, ct).ConfigureAwait(false);
        if (!data.IsSuccess || data.Data is null)
        {
            // Retryable failures wait for a later pass; any other failure, or success with no
            // data, is final.
            return data.IsRetryableFailure ? "DEFERRED" : "REFUSED";
        }

        // The heal delegate's string becomes the outcome as is; only INCOMPLETE, REFUSED and
        // HEALED change the snapshot.
        return heal(record.InstallPath, record.Slug, data.Data);
    }

    /// <summary>Забыть приложение после установки — плашка исчезает сразу, без рестарта.</summary>
    public void Forget(string slug)
    {
        ArgumentNullException.ThrowIfNull(slug);

        bool changed;
        lock (_lock)
        {
            changed = _needsReinstall.Remove(slug);
        }

        if (changed)
        {
            // The event is raised outside the lock so handlers can read NeedsReinstall without
            // deadlocking.
            NeedsReinstallChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Remember(ManifestHealReport report)
    {
        bool changed;
        lock (_lock)
        {
            //  • REFUSED и INCOMPLETE — окончательны и кладутся в снимок.
            //  • HEALED — лечить уже нечего, запись убирается.
            //  • DEFERRED — снимок не меняет.
            var outcome = report.Outcome;
            var sticky = outcome is "INCOMPLETE" or "REFUSED";
            if (sticky)
            {
                // The event fires only on an actual change, e.g. REFUSED replaced by INCOMPLETE,
                // not on a repeat of the same value.
                changed = !_needsReinstall.TryGetValue(report.Slug, out var prev) || prev != outcome;
                _needsReinstall[report.Slug] = outcome;
            }
            else if (outcome == "HEALED")
            {
                changed = _needsReinstall.Remove(report.Slug);
            }
            else
            {
                changed = false;
            }
        }

        if (changed)
        {
            NeedsReinstallChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Signal(ManifestHealReport report)
    {
        // DEFERRED по одному приложению сигналится один раз за сессию
        if (report.Outcome == "DEFERRED")
        {
            lock (_lock)
            {
                // A slug already reported as DEFERRED this session is skipped, even across several
                // calls.
                if (!_deferredReported.Add(report.Slug))
                {
                    return;
                }
            }
        }

        // REFUSED — только если антидубль пропускает
        if (report.Outcome == "REFUSED" && !_refusedDedup.ShouldSend(report.Slug, DateTimeOffset.UtcNow))
        {
            return;
        }

        try
        {
            _sink().Accept(new SignalDraft("manifest-healed", "installer")
            {
                Summary = $"Манифест {report.Slug}: {report.Outcome} · модулей не было на диске: {report.MissingModules.Count}",
                ErrorCode = report.Outcome,
                ProductId = report.ProductId == Guid.Empty ? null : report.ProductId
            });

            if (report.Outcome == "REFUSED")
            {
                // The REFUSED mark is recorded only after Accept succeeds, so a failed send can be
                // retried.
                _refusedDedup.Mark(report.Slug, DateTimeOffset.UtcNow);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // не ломает панель
        }
    }

    private static Logger Logger() => LoggerFactory.Default.CreateLogger(nameof(ManifestSelfHealer));
}
