/*
 * Builds the display summary for a stopped traffic recording: start, end, duration, adapter and
 * total texts, plus one row per process. Each row starts with the cached icon, or none, and is
 * updated when the asynchronous icon load finishes. The export command asks for a save path,
 * writes the recording through the exporter, and reports progress, success or error through the
 * status view model. The isExporting flag makes the command unavailable while an export is
 * running.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Media;
using OpenNetMeter.Models;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Services;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.ViewModels;

public sealed class RecordingResultsViewModel
{
    private readonly TrafficRecording recording;
    private readonly IFileSaveDialogService fileSaveDialogService;
    private readonly RelayCommand exportCommand;
    private bool isExporting;

    internal RecordingResultsViewModel(
        TrafficRecording recording,
        IProcessIconService processIconService,
        IExternalLinkService externalLinkService,
        IFileSaveDialogService fileSaveDialogService,
        IFileRevealService fileRevealService)
    {
        // The recording must have a StoppedAt value, because the end text and the duration are
        // both derived from it.
        if (recording.StoppedAt is not { } stoppedAt)
        {
            throw new ArgumentException("The recording must be stopped before its results are shown.", nameof(recording));
        }

        this.recording = recording;
        this.fileSaveDialogService = fileSaveDialogService;
        ExportStatus = new ExportStatusViewModel(fileRevealService);
        StartedText = FormatDateTime(recording.StartedAt);
        // Only include the date when the recording ran past midnight.
        EndedText = stoppedAt.Date == recording.StartedAt.Date
            ? stoppedAt.ToString("t", CultureInfo.CurrentCulture)
            : FormatDateTime(stoppedAt);
        // The duration is measured up to the captured stop time.
        DurationText = TrafficRecording.FormatElapsed(recording.GetDuration(stoppedAt));
        AdaptersText = recording.Adapters.Count > 0
            ? string.Join(", ", recording.Adapters)
            : "No network";
        TotalDownloadText = ByteSizeFormatter.FormatBytes(recording.TotalDownload);
        TotalUploadText = ByteSizeFormatter.FormatBytes(recording.TotalUpload);

        Rows = new ObservableCollection<HistoryRowViewModel>();
        foreach (RecordingProcessUsage process in recording.GetProcesses())
        {
            var row = new HistoryRowViewModel(
                process.Process,
                process.DownloadBytes,
                process.UploadBytes,
                externalLinkService,
                processIconService.GetCachedIcon(process.Process) as IImage);
            // If the icon is already loaded, Attach sets it right away. Otherwise it sets it later
            // on the UI thread, replacing the initial icon.
            ProcessIconLoader.Attach(processIconService, process.Process, icon => row.Icon = icon);
            Rows.Add(row);
        }

        // The canExecute check reads isExporting, so RaiseCanExecuteChanged must be called each
        // time that flag changes.
        exportCommand = new RelayCommand(
            async () => await ExportAsync(),
            () => !isExporting);
    }

    public string StartedText { get; }

    public string EndedText { get; }

    public string DurationText { get; }

    public string AdaptersText { get; }

    public string TotalDownloadText { get; }

    public string TotalUploadText { get; }

    public ObservableCollection<HistoryRowViewModel> Rows { get; }

    public bool HasRows => Rows.Count > 0;

    public ExportStatusViewModel ExportStatus { get; }

    public System.Windows.Input.ICommand ExportCommand => exportCommand;

    private async Task ExportAsync()
    {
        // This guards against re-entry if Execute is called while an export is already running.
        if (isExporting)
        {
            return;
        }

        isExporting = true;
        ExportStatus.Clear();
        exportCommand.RaiseCanExecuteChanged();
        try
        {
            // The invariant culture keeps the default file name's digits independent of the user's
            // locale.
            string? path = await fileSaveDialogService.PickSavePathAsync(
                "Export recording",
                $"OpenNetMeter-recording-{recording.StartedAt.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture)}",
                UsageExporter.FileTypes);
            if (string.IsNullOrWhiteSpace(path))
            {
                // Dialog cancelled — nothing to write.
                return;
            }

            ExportStatus.ShowProgress();
            await RecordingExporter.ExportAsync(recording, path);
            // The reported count is the number of process rows, not a byte total.
            ExportStatus.ShowSuccess(Rows.Count, path);
        }
        catch (Exception ex)
        {
            EventLogger.Error("Error exporting recording", ex, 3001, 0);
            ExportStatus.ShowError();
        }
        finally
        {
            // The flag is reset after a cancel, a success or a failure, so the command becomes
            // available again in every case.
            isExporting = false;
            exportCommand.RaiseCanExecuteChanged();
        }
    }

    private static string FormatDateTime(DateTime value) => DisplayDateFormat.DateTime(value);
}
