/*
 * Backs a history view of stored usage. RefreshProfiles lists the adapters that have rows, and
 * Filter reads the selected adapter's rows between the two dates and sums them per process name.
 * Sort reorders the rows already shown, and ExportAsync writes the chosen range to a file through
 * UsageExporter. Changing the profile or dates does not reload anything by itself; rows change
 * only on Filter or Sort. The LastFiltered fields record where the shown rows came from, since the
 * pickers can change afterwards. Export uses the current picker values, not the last filter.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Avalonia.Media;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Services;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.ViewModels;

/// <summary>
/// The History tab: stored usage of one profile (adapter) over a date range, summed per process,
/// sortable, and exportable.
/// </summary>
public sealed class HistoryViewModel : ViewModelBase
{
    /// <summary>
    /// These column keys are compared with the string passed to SortCommand and select the
    /// comparison in ShowSorted.
    /// </summary>
    internal const string ProcessColumn = "Process";
    internal const string DownloadColumn = "Download";
    internal const string UploadColumn = "Upload";

    private readonly string dbPath;
    private readonly IProcessIconService processIconService;
    private readonly IExternalLinkService externalLinkService;
    private readonly IFileSaveDialogService fileSaveDialogService;
    private readonly RelayCommand exportCommand;
    /// <summary>
    /// This flag stops a second export from starting and drives the export command's CanExecute.
    /// </summary>
    private bool isExporting;

    private string? selectedProfile;
    /// <summary>
    /// Both ends of the range start at today, so filtering before any change shows today's usage.
    /// </summary>
    private DateTimeOffset? dateStart = DateTime.Today;
    private DateTimeOffset? dateEnd = DateTime.Today;
    private bool hasLastFilter;
    private string lastFilteredProfile = string.Empty;
    private string lastFilteredRange = string.Empty;
    private string totalDownloadText = ByteSizeFormatter.FormatBytes(0);
    private string totalUploadText = ByteSizeFormatter.FormatBytes(0);
    /// <summary>
    /// The initial order is download, largest first.
    /// </summary>
    private string currentSortColumn = DownloadColumn;
    private bool isSortDescending = true;

    internal HistoryViewModel(
        string dbPath,
        IProcessIconService processIconService,
        IExternalLinkService externalLinkService,
        IFileSaveDialogService fileSaveDialogService,
        IFileRevealService fileRevealService)
    {
        this.dbPath = dbPath;
        this.processIconService = processIconService;
        this.externalLinkService = externalLinkService;
        this.fileSaveDialogService = fileSaveDialogService;
        ExportStatus = new ExportStatusViewModel(fileRevealService);
        FilterCommand = new RelayCommand(Filter);
        // A parameter that is not a string falls back to sorting by process name.
        SortCommand = new ParameterRelayCommand(column => Sort(column as string ?? ProcessColumn));
        // The command cannot run while an export is in progress.
        exportCommand = new RelayCommand(async () => await ExportAsync(), () => !isExporting);
        // This reads adapter names from the database file in the constructor; a missing file gives
        // an empty list.
        RefreshProfiles();
    }

    public ObservableCollection<string> Profiles { get; } = [];
    public string? SelectedProfile { get => selectedProfile; set => SetField(ref selectedProfile, value); }
    public DateTimeOffset? DateStart { get => dateStart; set => SetField(ref dateStart, value); }
    public DateTimeOffset? DateEnd { get => dateEnd; set => SetField(ref dateEnd, value); }
    public bool HasLastFilter { get => hasLastFilter; private set => SetField(ref hasLastFilter, value); }
    public string LastFilteredProfile { get => lastFilteredProfile; private set => SetField(ref lastFilteredProfile, value); }
    public string LastFilteredRange { get => lastFilteredRange; private set => SetField(ref lastFilteredRange, value); }
    public ObservableCollection<HistoryRowViewModel> Rows { get; } = [];
    public string TotalDownloadText { get => totalDownloadText; private set => SetField(ref totalDownloadText, value); }
    public string TotalUploadText { get => totalUploadText; private set => SetField(ref totalUploadText, value); }
    public string CurrentSortColumn { get => currentSortColumn; private set => SetField(ref currentSortColumn, value); }
    public bool IsSortDescending { get => isSortDescending; private set => SetField(ref isSortDescending, value); }
    public ExportStatusViewModel ExportStatus { get; }
    public ICommand FilterCommand { get; }
    public ICommand SortCommand { get; }
    public ICommand ExportCommand => exportCommand;

    /// <summary>
    /// Reloads the stored profile names, keeping the selection while it still exists.
    /// </summary>
    public void RefreshProfiles()
    {
        var names = UsageDatabase.ReadAdapterNames(dbPath);
        // The selection is saved before the list is cleared, so it can be restored once the names
        // are back.
        var keep = SelectedProfile;
        Profiles.Clear();
        foreach (var name in names)
            Profiles.Add(name);
        // The old selection is kept if it is still listed. Otherwise the first name is chosen, or
        // null when there are none.
        SelectedProfile = keep is not null && names.Contains(keep) ? keep : names.FirstOrDefault();
    }

    private (DateTime Start, DateTime End) GetRange()
    {
        // An empty picker counts as today, and the time of day is dropped. A start later than the
        // end is passed on unchanged.
        var start = (DateStart ?? DateTime.Today).Date;
        var end = (DateEnd ?? DateTime.Today).Date;
        return (start, end);
    }

    private void Filter()
    {
        // With no profile selected, nothing happens and the previous rows and totals stay.
        if (SelectedProfile is not { } profile)
            return;

        var (start, end) = GetRange();
        // Grouping ignores case, so "Curl" and "curl" sum into one row named by the group's key.
        var rows = UsageExporter.ReadRows(dbPath, profile, start, end)
            .GroupBy(r => r.Process, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // A cached icon, if there is one, shows straight away. The callback given to
                // ProcessIconLoader can set the row's icon later.
                var row = new HistoryRowViewModel(g.Key, g.Sum(r => r.DownloadBytes), g.Sum(r => r.UploadBytes),
                    externalLinkService, processIconService.GetCachedIcon(g.Key) as IImage);
                ProcessIconLoader.Attach(processIconService, g.Key, icon => row.Icon = icon);
                return row;
            })
            .ToList();

        // The totals are summed from the grouped rows, so they match what is shown.
        TotalDownloadText = ByteSizeFormatter.FormatBytes(rows.Sum(r => r.DownloadBytes));
        TotalUploadText = ByteSizeFormatter.FormatBytes(rows.Sum(r => r.UploadBytes));
        LastFilteredProfile = profile;
        // A single day shows one date; a longer range shows "start – end".
        LastFilteredRange = start == end
            ? DisplayDateFormat.Date(start)
            : DisplayDateFormat.Date(start) + " – " + DisplayDateFormat.Date(end);
        HasLastFilter = true;
        ShowSorted(rows);
    }

    /// <summary>
    /// A new column sorts names A to Z and byte counts largest first; the same column again flips.
    /// </summary>
    private void Sort(string column)
    {
        // Choosing the same column again flips the direction. A new column starts ascending for
        // the process name and descending for byte counts.
        if (column == CurrentSortColumn)
        {
            IsSortDescending = !IsSortDescending;
        }
        else
        {
            CurrentSortColumn = column;
            IsSortDescending = column != ProcessColumn;
        }

        // Re-sorting works on the rows already shown and does not read the database again.
        ShowSorted(Rows.ToList());
    }

    private void ShowSorted(List<HistoryRowViewModel> rows)
    {
        // Any column other than the two byte columns sorts by process name, ignoring case in the
        // current culture.
        Comparison<HistoryRowViewModel> compare = CurrentSortColumn switch
        {
            DownloadColumn => (a, b) => a.DownloadBytes.CompareTo(b.DownloadBytes),
            UploadColumn => (a, b) => a.UploadBytes.CompareTo(b.UploadBytes),
            _ => (a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.ProcessName, b.ProcessName)
        };
        // Descending order swaps the arguments of the same comparison. List.Sort is not stable, so
        // rows that compare equal can change places.
        rows.Sort(IsSortDescending ? (a, b) => compare(b, a) : compare);
        // The collection is refilled instead of replaced, because Rows is a get-only property that
        // views bind to.
        Rows.Clear();
        foreach (var row in rows)
            Rows.Add(row);
    }

    private async Task ExportAsync()
    {
        // Returns when an export is already running, in addition to the command's CanExecute
        // check.
        if (isExporting)
            return;

        isExporting = true;
        // The old status is cleared and the command is disabled before the dialog opens.
        ExportStatus.Clear();
        exportCommand.RaiseCanExecuteChanged();
        try
        {
            var (start, end) = GetRange();
            // The profile is read now, so a selection changed while the dialog is open does not
            // affect this export.
            var profile = SelectedProfile;
            string? path = await fileSaveDialogService.PickSavePathAsync(
                "Export usage",
                string.Create(CultureInfo.InvariantCulture, $"OpenNetMeter-usage-{start:yyyyMMdd}-{end:yyyyMMdd}"),
                UsageExporter.FileTypes);
            // A cancelled or blank pick ends here with no status shown; the finally block still
            // re-enables the command.
            if (string.IsNullOrWhiteSpace(path))
                return;

            ExportStatus.ShowProgress();
            // The count returned by the exporter is shown in the success status together with the
            // file path.
            var count = await UsageExporter.ExportAsync(dbPath, path, profile, start, end);
            ExportStatus.ShowSuccess(count, path);
        }
        catch (Exception ex)
        {
            // Any failure in the dialog or the export is logged with event id 3001 and shown as an
            // error instead of being thrown.
            EventLogger.Error("Error exporting usage", ex, 3001, 0);
            ExportStatus.ShowError();
        }
        finally
        {
            // This runs on success, cancel or error, so the command is always usable again
            // afterwards.
            isExporting = false;
            exportCommand.RaiseCanExecuteChanged();
        }
    }
}
