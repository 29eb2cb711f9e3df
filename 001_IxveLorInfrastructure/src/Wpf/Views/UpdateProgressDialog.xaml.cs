using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.Wpf.Views;

/// <summary>
/// Modal progress dialog shown across the whole update
/// flow (download -> integrity check -> signature verification -> installer
/// launch).
/// </summary>
public partial class UpdateProgressDialog : Window
{
    /// <summary>
    /// Binary megabytes: 5,242,880 bytes shows as 5 MB.
    /// </summary>
    private const double BytesPerMegabyte = 1024d * 1024d;

    /// <summary>
    /// One entry per pipeline stage this dialog tracks, in the order of
    /// <see cref="StepResourceKeys"/>.
    /// </summary>
    private readonly ObservableCollection<ProgressStepItem> _steps = new();

    private static LocalizationService T => LocalizationService.Instance;

    // Guards later (already-queued Dispatcher.Invoke) reports from
    // overwriting a terminal failure state once ShowStageError has been called.
    private bool _failed;

    // Raw version string cached so the culture-changed handler can re-derive
    // the translated title without re-receiving the parameter.
    private readonly string _updatingVersion;

    /// <param name="version">
    /// Version string of the update, shown in the dialog's title line.
    /// </param>
    public UpdateProgressDialog(string version)
    {
        InitializeComponent();
        SourceInitialized += OnSourceInitialized;

        // Null becomes empty so the title format and the culture handler never receive null.
        _updatingVersion = version ?? string.Empty;
        UpdatingTextBlock.Text = T.GetString("Update.Dialog.Updating", _updatingVersion);

        foreach (var key in StepResourceKeys)
        {
            _steps.Add(new ProgressStepItem { Text = T[key], Status = ProgressStepStatus.Pending });
        }

        StepsControl.ItemsSource = _steps;

        // Subscribe to the culture-changed signal so the title and the
        // status line re-render on culture change.
        LocalizationService.Instance.CultureChanged += OnCultureChanged;
        Closed += OnClosed;
    }

    /// <summary>
    /// Culture-changed handler. Re-derives the title and the per-step text
    /// strings against the new culture. Step Status values are NOT
    /// re-derived — visual state (Pending/InProgress/Completed/Failed) is
    /// independent of language.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e)
    {
        UpdatingTextBlock.Text = T.GetString("Update.Dialog.Updating", _updatingVersion);
        // Bounded by both lengths so the step list and the key table can't index past either one.
        for (int i = 0; i < _steps.Count && i < StepResourceKeys.Length; i++)
        {
            _steps[i].Text = T[StepResourceKeys[i]];
        }

        // Re-derive the status line against the current state without
        // touching state.
        if (_failed)
        {
            // Locate the failed step (the one whose Status == Failed) for the
            // Update.Dialog.Failure parameter.
            var failedIdx = IndexOf(ProgressStepStatus.Failed);
            // Failure at a stage with no step leaves no Failed entry, so the status line keeps its
            // earlier text.
            if (failedIdx >= 0)
            {
                StatusTextBlock.Text = T.GetString("Update.Dialog.Failure", _steps[failedIdx].Text);
            }
        }
        else
        {
            // In-progress: refresh the status line from whichever step is currently
            // InProgress (if any).
            var inProgressIdx = IndexOf(ProgressStepStatus.InProgress);
            if (inProgressIdx >= 0)
            {
                StatusTextBlock.Text = _steps[inProgressIdx].Text;
            }
        }

        // Force ItemsControl revisualization so every step re-renders
        // across the culture swap. Cheap — only 4 items.
        StepsControl.Items.Refresh();
    }

    /// <summary>
    /// Returns the first match in step order, or -1 when no step has that status.
    /// </summary>
    private int IndexOf(ProgressStepStatus status)
    {
        for (int i = 0; i < _steps.Count; i++)
        {
            if (_steps[i].Status == status) return i;
        }
        return -1;
    }

    /// <summary>
    /// Order must match IndexFor and the item order in _steps; index 0 is assumed to be the
    /// download step.
    /// </summary>
    private static readonly string[] StepResourceKeys =
    {
        "Update.Dialog.Step.Downloading",
        "Update.Dialog.Step.VerifyingIntegrity",
        "Update.Dialog.Step.VerifyingSignature",
        "Update.Dialog.Step.Launching",
    };

    /// <summary>
    /// Maps a core <see cref="UpdateStage"/> onto the index of
    /// <see cref="_steps"/> it lives at, or -1 for stages without a step.
    /// </summary>
    private static int IndexFor(UpdateStage stage) =>
        stage switch
        {
            UpdateStage.Downloading => 0,
            UpdateStage.VerifyingIntegrity => 1,
            UpdateStage.VerifyingSignature => 2,
            UpdateStage.Launching => 3,
            _ => -1,
        };

    public void SetStage(UpdateStage stage)
    {
        Dispatcher.Invoke(() =>
        {
            // Once a failure is shown, later stage reports are dropped so the failed state stays.
            if (_failed) return;

            var index = IndexFor(stage);
            if (index < 0) return;

            // Marks every earlier step Completed even if its report never arrived; steps after
            // index are left alone.
            for (int i = 0; i < _steps.Count; i++)
            {
                if (i < index)
                {
                    _steps[i].Status = ProgressStepStatus.Completed;
                }
                else if (i == index && _steps[i].Status != ProgressStepStatus.Completed)
                {
                    _steps[i].Status = ProgressStepStatus.InProgress;
                }
            }

            StatusTextBlock.Text = _steps[index].Text;

            // Any stage past downloading fills the bar to 100 and clears the percentage.
            if (stage != UpdateStage.Downloading)
            {
                DownloadProgressBar.IsIndeterminate = false;
                DownloadProgressBar.Value = 100d;
                PercentTextBlock.Text = string.Empty;
            }

            // Step items are changed in place, so the list is redrawn by hand to show the new
            // statuses.
            StepsControl.Items.Refresh();
        });
    }

    public void ShowRelaunchNotice()
    {
        Dispatcher.Invoke(() =>
        {
            if (_failed) return;
            StatusTextBlock.Text = T["Update.Dialog.RelaunchNotice"];
        });
    }

    public void ReportDownload(long bytesDone, long? totalBytes)
    {
        Dispatcher.Invoke(() =>
        {
            if (_failed) return;

            // First download report promotes the download step even if SetStage(Downloading) was
            // never called.
            if (_steps[0].Status == ProgressStepStatus.Pending)
            {
                _steps[0].Status = ProgressStepStatus.InProgress;
                StepsControl.Items.Refresh();
            }

            double doneMegabytes = bytesDone / BytesPerMegabyte;
            // Null, zero or negative totals take the unknown-size path, which also avoids dividing
            // by zero.
            if (totalBytes is > 0)
            {
                double totalMegabytes = totalBytes.Value / BytesPerMegabyte;
                // Rounded then clamped: 512 of 1024 bytes gives 50; more bytes than the total
                // still shows 100.
                int percent = (int)Math.Round(bytesDone * 100d / totalBytes.Value);
                percent = Math.Clamp(percent, 0, 100);

                DownloadProgressBar.IsIndeterminate = false;
                DownloadProgressBar.Value = percent;
                PercentTextBlock.Text = $"{percent}%";
                StatusTextBlock.Text = T.GetString("Update.Dialog.DownloadProgress", doneMegabytes, totalMegabytes);
                return;
            }

            DownloadProgressBar.IsIndeterminate = true;
            PercentTextBlock.Text = string.Empty;
            StatusTextBlock.Text = T.GetString("Update.Dialog.DownloadProgressUnknownSize", doneMegabytes);
        });
    }

    public void ShowStageError(UpdateStage stage, string message)
    {
        Dispatcher.Invoke(() =>
        {
            // Set first and with no _failed check, so a second error still overwrites the first
            // one shown.
            _failed = true;

            var index = IndexFor(stage);
            if (index >= 0 && index < _steps.Count)
            {
                _steps[index].Status = ProgressStepStatus.Failed;
            }

            StepsControl.Items.Refresh();

            DownloadProgressBar.IsIndeterminate = false;
            // A stage with no step passes an empty name into the failure text.
            StatusTextBlock.Text = T.GetString("Update.Dialog.Failure", index >= 0 ? _steps[index].Text : string.Empty);
            // Resource reference, so the error colour follows later theme changes; it is never
            // reset after this.
            StatusTextBlock.SetResourceReference(TextBlock.ForegroundProperty, "Gg.Error");
            PercentTextBlock.Text = string.Empty;
            ErrorDetailsTextBlock.Text = message ?? string.Empty;
            ErrorBorder.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Visible;
        });
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Runs on SourceInitialized, once the window handle exists and before the window is shown.
        WindowHelper.ClampToWorkArea(this, 0.9);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // LocalizationService.Instance is a static singleton; without this unsubscribe it would
        // keep the closed dialog alive and still call its handler.
        LocalizationService.Instance.CultureChanged -= OnCultureChanged;
    }
}
