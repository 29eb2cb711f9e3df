/*
 * Holds one studio's telemetry decision and its accepted agreement versions for display in a WPF
 * list. AgreementsViewModel fills it through SetTelemetry and the Acceptances collection, and sets
 * IsBusy around a toggle submission so that CanToggle disables the control. RollbackToggle and
 * RefreshLocalizedTexts change no state and only raise notifications, so bindings re-read the
 * stored state or the re-localized text.
 */
using System;
using System.Collections.ObjectModel;
using IxveLor.Infrastructure.Legal;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Mvvm;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

public class AgreementStudioRow : ViewModelBase
{
    public Guid StudioId { get; set; }
    public string StudioName { get; set; } = string.Empty;
    public string TelemetryState { get => telemetryState; }
    public DateTime? TelemetryDecidedAtUtc { get => telemetryDecidedAtUtc; }
    /// <summary>
    /// Ordinal comparison, so declined, undecided and any other state string all give false.
    /// </summary>
    public bool IsTelemetryGranted => string.Equals(telemetryState, IxveLor.Contracts.Legal.AgreementText.TelemetryStateGranted, StringComparison.Ordinal);
    private string telemetryState = LegalWire.TelemetryStateUndecided;
    private DateTime? telemetryDecidedAtUtc;
    private bool isBusy;
    private bool hasAcceptances;

    public bool IsBusy
    {
        get => isBusy;
        set
        {
            if (SetProperty(ref isBusy, value))
            {
                // CanToggle is computed from isBusy, so it needs its own notification whenever
                // IsBusy actually changes.
                OnPropertyChanged(nameof(CanToggle));
            }
        }
    }

    public bool CanToggle => !isBusy;

    public bool HasAcceptances
    {
        get => hasAcceptances;
        set => SetProperty(ref hasAcceptances, value);
    }

    /// <summary>
    /// Any state that is neither granted nor declined, including an unknown string, shows the
    /// undecided text. The text is resolved on each read, so a language change only needs a
    /// notification.
    /// </summary>
    public string StateText =>
        telemetryState == IxveLor.Contracts.Legal.AgreementText.TelemetryStateGranted
            ? T(LocalizationKeys.AgreementsIncludedYes)
            : telemetryState == LegalWire.TelemetryStateDeclined
                ? T(LocalizationKeys.AgreementsIncludedNo)
                : T(LocalizationKeys.AgreementsTelemetryUndecided);

    public ObservableCollection<AgreementAcceptanceRow> Acceptances { get => acceptances; }

    public void SetTelemetry(string state, DateTime? decidedAtUtc)
    {
        // A null or blank state is stored as undecided, so StateText never sees an empty value.
        telemetryState = string.IsNullOrWhiteSpace(state) ? LegalWire.TelemetryStateUndecided : state;
        telemetryDecidedAtUtc = decidedAtUtc;
        OnPropertyChanged(nameof(TelemetryState));
        OnPropertyChanged(nameof(IsTelemetryGranted));
        OnPropertyChanged(nameof(StateText));
    }

    public void RefreshLocalizedTexts()
    {
        OnPropertyChanged(nameof(StateText));
    }

    public void RollbackToggle()
    {
        // A two-way bound toggle re-reads the unchanged IsTelemetryGranted and snaps back to the
        // stored state.
        OnPropertyChanged(nameof(IsTelemetryGranted));
    }

    private static string T(string key)
    {
        return LocalizationService.Instance.GetString(key);
    }
    private readonly ObservableCollection<AgreementAcceptanceRow> acceptances = new();
}

public class AgreementAcceptanceRow
{
    public string Title { get; set; } = string.Empty;
    public string VersionText { get; set; } = string.Empty;
    public string DateText { get; set; } = string.Empty;
}
