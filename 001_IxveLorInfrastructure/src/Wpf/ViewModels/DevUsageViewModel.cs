using System.Collections.ObjectModel;
using System.Globalization;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Mvvm;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// ViewModel for the Command Usage section of the developer dashboard:
/// which commands are run, how often, from how many installs — over a
/// selectable window and version filter.
///
/// Commands reported by fewer than <see cref="MinReports"/> devices render
/// as "&lt;N" rows with no counts and no share.
/// </summary>
public sealed class DevUsageViewModel : ViewModelBase
{
    private readonly DeveloperApiClient _apiClient;

    /// <summary>
    /// Latest-wins load epoch. Two loads can interleave; only the newest may
    /// commit its result.
    /// </summary>
    private int _loadEpoch;

    private bool _isLoading;
    private string? _errorMessage;
    private string? _noDataText;
    private string? _suppressedCommandsText;
    private int _minReports;
    private IReadOnlyList<string> _versions = Array.Empty<string>();

    public DevUsageViewModel(DeveloperApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        Rows = new ObservableCollection<DevUsageCommandRow>();
        Bars = new ObservableCollection<DevUsageBar>();
    }

    /// <summary>Table rows.</summary>
    public ObservableCollection<DevUsageCommandRow> Rows { get; }

    /// <summary>
    /// Bar-chart rows (top 5, taller = more).
    /// </summary>
    public ObservableCollection<DevUsageBar> Bars { get; }

    /// <summary>Fetch in flight.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    /// <summary>Message for the last failed load; null when clear.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // HasError is derived, so it gets its own change notice only when the message really
            // changed.
            if (SetProperty(ref _errorMessage, value)) { OnPropertyChanged(nameof(HasError)); }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Empty-state text; null while data shows or an error blocks it.</summary>
    public string? NoDataText
    {
        get => _noDataText;
        private set => SetProperty(ref _noDataText, value);
    }

    /// <summary>
    /// Footer: count of commands withheld server-side. Null when nothing is hidden.
    /// </summary>
    public string? SuppressedCommandsText
    {
        get => _suppressedCommandsText;
        private set
        {
            // HasSuppressedCommands is derived, so it gets its own change notice only when the
            // footer text changed.
            if (SetProperty(ref _suppressedCommandsText, value)) { OnPropertyChanged(nameof(HasSuppressedCommands)); }
        }
    }

    public bool HasSuppressedCommands => !string.IsNullOrEmpty(SuppressedCommandsText);

    /// <summary>
    /// The server-declared minimum report count; zero before the first
    /// successful load.
    /// </summary>
    public int MinReports => _minReports;

    /// <summary>
    /// Distinct versions with reports in the window — the version-filter list.
    /// </summary>
    public IReadOnlyList<string> Versions => _versions;

    /// <summary>
    /// Fetches the usage for one product + window and repopulates the
    /// sections from the response. <paramref name="version"/> null clears the
    /// version filter. Returns <c>false</c> when a newer request superseded
    /// this one mid-flight; <c>true</c> when rows, notes, or the failure line
    /// were painted.
    /// </summary>
    public async Task<bool> LoadAsync(
        Guid productId,
        int periodDays,
        string? version,
        CancellationToken ct = default)
    {
        // The epoch is taken before the first await, so a later LoadAsync or Reset makes this
        // request stale and it commits nothing.
        int epoch = ++_loadEpoch;
        ErrorMessage = null;
        IsLoading = true;
        try
        {
            DateOnly to = DateOnly.FromDateTime(DateTime.UtcNow);
            // The window is inclusive of both ends and has at least one day: periodDays 7 gives
            // today minus 6 through today, and 0 or a negative value gives today only.
            DateOnly from = to.AddDays(-(Math.Max(1, periodDays) - 1));
            var result = await _apiClient.GetProductCommandUsageAsync(
                    productId, from, to, version, null, null, ct)
                .ConfigureAwait(true);
            // A superseded request returns before painting, so a slow response for an old filter
            // never overwrites a newer one.
            if (epoch != _loadEpoch) { return false; }
            if (!result.IsSuccess || result.Data is null)
            {
                ApplyFailure(result.ErrorCode, result.ErrorMessage);
                return true;
            }

            ApplyResponse(result.Data);
            return true;
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(
                ex,
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.ClassifyException(
                    ex,
                    IxveLor.Infrastructure.Diagnostics.FailureFunnel.Area.ClientTelemetrySection,
                    IxveLor.Infrastructure.Diagnostics.FailureFunnel.Channel.ClientLocal,
                    IxveLor.Infrastructure.Diagnostics.FailureFunnel.Area.ClientTelemetrySection).ReasonCode,
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Area.ClientTelemetrySection);
            // The failure is still recorded for a stale request, but only the current one may show
            // the error and blank the section.
            if (epoch != _loadEpoch) { return false; }
            ErrorMessage = LocalizationService.Instance.GetString(LocalizationKeys.DevelopersDashboardOpenFailed);
            ClearData();
            return true;
        }
        finally
        {
            // Only the newest request owns the busy indicator.
            if (epoch == _loadEpoch)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Clears the section to its pre-load state. Bumping the epoch first
    /// discards any still-in-flight load.
    /// </summary>
    public void Reset()
    {
        // Bumping the epoch makes every in-flight load stale, so none of them paints or clears
        // IsLoading after the reset.
        _loadEpoch++;
        IsLoading = false;
        ErrorMessage = null;
        NoDataText = null;
        SuppressedCommandsText = null;
        Rows.Clear();
        Bars.Clear();
        _minReports = 0;
        _versions = Array.Empty<string>();
        OnPropertyChanged(nameof(Versions));
    }

    /// <summary>Paints the success path — rows, chart, version list, footers.</summary>
    internal void ApplyResponse(ProductCommandUsageResponseDto response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // Clamped to at least 1 so the "fewer than N" text never shows zero or a negative bound,
        // even when the server sends none.
        _minReports = Math.Max(1, response.MinReports);
        _versions = response.Versions;
        OnPropertyChanged(nameof(Versions));

        // Only unsuppressed rows feed the chart.
        var totals = response.Totals.Where(t => !t.Suppressed).ToList();

        // The footer appears only when the server reports withheld commands; zero leaves it null
        // and hides it through HasSuppressedCommands.
        SuppressedCommandsText = response.SuppressedCommands > 0
            ? string.Format(
                CultureInfo.CurrentCulture,
                LocalizationService.Instance.GetString(LocalizationKeys.DevelopersUsageSuppressedFooter),
                response.SuppressedCommands.ToString(CultureInfo.CurrentCulture))
            : null;

        Rows.Clear();
        // Every total becomes a row, suppressed or not, so the table keeps under-reported commands
        // visible while the chart omits them.
        foreach (CommandUsageTotalsDto t in response.Totals)
        {
            // Suppressed rows show the same "fewer than N" text in all three columns in place of
            // counts and share.
            string suppressedText = string.Format(
                LocalizationService.Instance.GetString(LocalizationKeys.DevelopersUsageFewerThan),
                _minReports.ToString(CultureInfo.CurrentCulture));
            Rows.Add(new DevUsageCommandRow
            {
                Command = t.Command,
                LaunchesText = t.Suppressed ? suppressedText : t.Count.GetValueOrDefault().ToString(CultureInfo.CurrentCulture),
                SourcesText = t.Suppressed ? suppressedText : t.Reports.GetValueOrDefault().ToString(CultureInfo.CurrentCulture),
                ShareText = t.Suppressed ? suppressedText : FormatShare(t.Share.GetValueOrDefault()),
                IsSuppressed = t.Suppressed,
            });
        }

        PopulateCharts(totals);
        // The empty state depends on the table rows, so a response with only suppressed commands
        // still shows rows and no empty-state text.
        NoDataText = Rows.Count == 0
            ? LocalizationService.Instance.GetString(LocalizationKeys.DevelopersUsageNoData)
            : null;
    }

    /// <summary>
    /// Top five unsuppressed commands by launch count, ties broken
    /// alphabetically (ordinal, so the chart order is culture-independent).
    /// </summary>
    private void PopulateCharts(List<CommandUsageTotalsDto> totals)
    {
        Bars.Clear();
        var top = totals
            .Where(t => t.Count is > 0)
            .OrderByDescending(t => t.Count)
            .ThenBy(t => t.Command, StringComparer.Ordinal)
            .Take(5)
            .ToList();
        if (top.Count == 0) { return; }

        long maxCount = top.Max(t => t.Count.GetValueOrDefault());
        string tooltipFormat = LocalizationService.Instance.GetString(LocalizationKeys.DevelopersUsageChartTooltip);
        foreach (CommandUsageTotalsDto t in top)
        {
            long count = t.Count.GetValueOrDefault();
            Bars.Add(new DevUsageBar
            {
                Command = t.Command,
                LaunchCount = count,
                BarHeight = Math.Max(4d, (double)count / maxCount * 120d),
                Tooltip = string.Format(
                    CultureInfo.CurrentCulture,
                    tooltipFormat,
                    t.Command,
                    count.ToString(CultureInfo.CurrentCulture)),
            });
        }
    }

    private static string FormatShare(double share) => string.Format(
        CultureInfo.CurrentCulture,
        LocalizationService.Instance.GetString(LocalizationKeys.DevelopersUsageShare),
        Math.Max(0d, Math.Min(1d, share)));

    /// <summary>Failure text from the refusal reason, or a generic message.</summary>
    private void ApplyFailure(string? reasonCode, string? raw)
    {
        // RefusalText is tried first; when it returns null the generic open-failed message is
        // used.
        ErrorMessage = IxveLorApiClient.RefusalText(reasonCode, raw)
                     ?? LocalizationService.Instance.GetString(LocalizationKeys.DevelopersDashboardOpenFailed);
        // A failed load blanks rows, chart and footers, so data from an earlier filter never sits
        // under the new error.
        ClearData();
    }

    /// <summary>Blanks every painted surface.</summary>
    private void ClearData()
    {
        Rows.Clear();
        Bars.Clear();
        SuppressedCommandsText = null;
        NoDataText = null;
        _minReports = 0;
        _versions = Array.Empty<string>();
        OnPropertyChanged(nameof(Versions));
    }
}

/// <summary>
/// One row of the dashboard's Command Usage table.
/// Under-reported rows show the <c>&lt;N</c> notice in place of
/// Launches, Sources and Share.
/// </summary>
public class DevUsageCommandRow
{
    /// <summary>Command token.</summary>
    public string Command { get; set; } = string.Empty;

    /// <summary>Launch count, or &lt;N notice when under-reported.</summary>
    public string LaunchesText { get; set; } = string.Empty;

    /// <summary>Distinct reporting devices, or &lt;N notice when under-reported.</summary>
    public string SourcesText { get; set; } = string.Empty;

    /// <summary>Launch share, or &lt;N notice when under-reported.</summary>
    public string ShareText { get; set; } = string.Empty;

    /// <summary>True for under-reported rows.</summary>
    public bool IsSuppressed { get; set; }
}

/// <summary>
/// One vertical bar in the command-usage chart (at most 120 units tall).
/// </summary>
public class DevUsageBar
{
    public string Command { get; set; } = string.Empty;
    public long LaunchCount { get; set; }
    public double BarHeight { get; set; }
    public string Tooltip { get; set; } = string.Empty;
}
