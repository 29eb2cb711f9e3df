/*
 * Loads the signed-in user's per-studio agreement overview into Studios and submits per-studio
 * telemetry grant or decline decisions. LoadAsync resets all state, checks the session through the
 * readSession delegate, fetches the overview and builds one AgreementStudioRow per studio, then
 * sets HasData or ShowEmpty. ToggleTelemetryAsync relies on IsSignedIn from an earlier LoadAsync
 * and marks the row busy while submitting through the sync service. Each failure path rolls the
 * row's toggle back, and on success the returned studio data is reapplied to the same row. Errors
 * are recorded with FailureFunnel and shown through RefusalText with a generic localized fallback.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Legal;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Mvvm;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

public sealed class AgreementsViewModel : ViewModelBase
{
    private readonly AgreementsApiClient apiClient;
    private readonly AgreementSyncService sync;
    /// <summary>
    /// Called on each LoadAsync; the two-argument constructor binds it to
    /// CloudSettingsStore.ReadSession.
    /// </summary>
    private readonly Func<CloudSettings.CloudSettingsStore.SessionWire?> readSession;
    private bool isSignedIn;
    private bool hasData;
    private bool showEmpty;
    private string? errorMessage;

    public AgreementsViewModel(AgreementsApiClient apiClient, AgreementSyncService sync)
        : this(apiClient, sync, CloudSettings.CloudSettingsStore.ReadSession)
    {
    }

    public AgreementsViewModel(AgreementsApiClient apiClient, AgreementSyncService sync, Func<CloudSettings.CloudSettingsStore.SessionWire?> readSession)
    {
        // Only readSession is null-checked; a null apiClient or sync instead yields the generic
        // localized error when LoadAsync or ToggleTelemetryAsync runs.
        this.readSession = readSession ?? throw new ArgumentNullException(nameof(readSession));
        this.apiClient = apiClient;
        this.sync = sync;
        Studios = new ObservableCollection<AgreementStudioRow>();
    }

    public ObservableCollection<AgreementStudioRow> Studios { get; }

    public bool IsSignedIn
    {
        get => isSignedIn;
        private set => SetProperty(ref isSignedIn, value);
    }

    public bool HasData
    {
        get => hasData;
        private set => SetProperty(ref hasData, value);
    }

    public bool ShowEmpty
    {
        get => showEmpty;
        private set => SetProperty(ref showEmpty, value);
    }

    public string? ErrorMessage
    {
        get => errorMessage;
        private set => SetProperty(ref errorMessage, value);
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Reset before any early return so that a signed-out or failed load shows no rows from a
        // previous load and neither the list nor the empty state.
        ErrorMessage = null;
        Studios.Clear();
        HasData = false;
        ShowEmpty = false;
        var session = readSession();
        // Only a non-null session in the logged-in state counts; a signed-out user returns here
        // with no error message.
        IsSignedIn = session is not null && session.State == LegalWire.SessionStateLoggedIn;
        if (!IsSignedIn) return;
        if (apiClient is null)
        {
            ErrorMessage = LocalizationService.Instance.GetString(LocalizationKeys.ErrorAgreements);
            return;
        }
        ApiResponse<AgreementsApiClient.AgreementsOverviewDto> resp;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, which matters because Studios
            // and bound properties are changed after the await.
            resp = await apiClient.GetOverviewAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is recorded and shown as the generic
            // agreements error.
            FailureFunnel.Record(ex, "DecisionCache", "CloudDesktop");
            ErrorMessage = LocalizationService.Instance.GetString(LocalizationKeys.ErrorAgreements);
            return;
        }
        if (!resp.IsSuccess || resp.Data is null)
        {
            // When RefusalText returns null for the server's code and message, the generic
            // localized text is used.
            ErrorMessage = IxveLorApiClient.RefusalText(resp.ErrorCode, resp.ErrorMessage)
                           ?? LocalizationService.Instance.GetString(LocalizationKeys.ErrorAgreements);
            return;
        }
        foreach (var studio in resp.Data.Studios)
        {
            Studios.Add(BuildRow(studio));
        }
        // After a successful load exactly one of HasData and ShowEmpty is true.
        HasData = Studios.Count > 0;
        ShowEmpty = Studios.Count == 0;
    }

    private static AgreementStudioRow BuildRow(AgreementsApiClient.AgreementStudioDto studio)
    {
        var row = new AgreementStudioRow
        {
            StudioId = studio.StudioId,
            StudioName = studio.StudioName
        };
        ApplyData(row, studio);
        return row;
    }

    private static void ApplyData(AgreementStudioRow row, AgreementsApiClient.AgreementStudioDto studio)
    {
        // A studio without telemetry data is treated as undecided with no decision date.
        row.SetTelemetry(studio.Telemetry?.State ?? LegalWire.TelemetryStateUndecided, studio.Telemetry?.DecidedAtUtc);
        // Cleared first so that reapplying after a toggle replaces the list instead of appending
        // to it.
        row.Acceptances.Clear();
        // One row per accepted version, so an agreement with three accepted versions yields three
        // rows with the same title.
        foreach (var group in studio.Agreements)
        {
            foreach (var version in group.AcceptedVersions)
            {
                // Title falls back to AgreementCode when empty; VersionText keeps the first 8
                // characters of TextSha256, so a 64-character digest shows only its prefix, while
                // a shorter value is shown whole.
                row.Acceptances.Add(new AgreementAcceptanceRow
                {
                    Title = string.IsNullOrEmpty(group.Title) ? group.AgreementCode : group.Title,
                    VersionText = version.TextSha256.Length >= 8 ? version.TextSha256[..8] : version.TextSha256,
                    DateText = DeveloperDates.LocalDateText(version.AcceptedAtUtc)
                });
            }
        }
        row.HasAcceptances = row.Acceptances.Count > 0;
    }

    public async Task ToggleTelemetryAsync(AgreementStudioRow row, bool granted, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Toggles are ignored while signed out or while this row's previous submission is still
        // pending, so a double click sends one request.
        if (!IsSignedIn || row.IsBusy) return;
        if (sync is null)
        {
            ErrorMessage = LocalizationService.Instance.GetString(LocalizationKeys.ErrorAgreements);
            // The bound toggle has already flipped in the UI, so it is pushed back to the stored
            // state.
            row.RollbackToggle();
            return;
        }
        ErrorMessage = null;
        // The finally block clears IsBusy on every exit, early returns included.
        row.IsBusy = true;
        try
        {
            AgreementSyncService.UserPanelDecisionOutcome? outcome = null;
            try
            {
                outcome = await sync.SubmitUserPanelDecisionAsync(row.StudioId, granted).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "DecisionSubmit", "CloudDesktop");
                // After an exception outcome stays null, so the next block still runs, sets the
                // generic message and rolls back.
                HandleFailure(null, ex.Message);
            }
            if (outcome is null)
            {
                ErrorMessage = LocalizationService.Instance.GetString(LocalizationKeys.ErrorAgreements);
                row.RollbackToggle();
                return;
            }
            // For a rejected decision the result code is passed to RefusalText as both code and
            // message.
            if (outcome.Result is not null && outcome.Result.Status == LegalWire.DecisionStatusRejected)
            {
                HandleFailure(outcome.Result.Code, outcome.Result.Code);
                row.RollbackToggle();
                return;
            }
            // The decision went through but the cached data was not refreshed, so the row cannot
            // be updated from current data and is rolled back with the generic error.
            if (!outcome.CacheRefreshed)
            {
                ErrorMessage = LocalizationService.Instance.GetString(LocalizationKeys.ErrorAgreements);
                row.RollbackToggle();
                return;
            }
            // Without studio data the toggle is rolled back and no error message is set.
            if (outcome.Studio is null)
            {
                row.RollbackToggle();
                return;
            }
            // SetTelemetry raises IsTelemetryGranted, so the toggle shows the state the server
            // confirmed.
            ApplyData(row, outcome.Studio);
        }
        finally
        {
            row.IsBusy = false;
        }
    }

    private void HandleFailure(string? errorCode, string? errorMessage)
    {
        ErrorMessage = IxveLorApiClient.RefusalText(errorCode, errorMessage)
                       ?? LocalizationService.Instance.GetString(LocalizationKeys.ErrorAgreements);
    }

    /// <summary>
    /// Only each row's StateText is re-read; an existing ErrorMessage keeps the language it was
    /// built in.
    /// </summary>
    public void RefreshLocalizedTexts()
    {
        foreach (var row in Studios)
        {
            row.RefreshLocalizedTexts();
        }
    }
}
