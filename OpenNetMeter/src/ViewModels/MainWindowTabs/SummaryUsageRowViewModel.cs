/*
 * Holds the display texts for one process in the Summary tab's per-process list. SummaryViewModel
 * creates one row per process name and reuses it. Each refresh passes raw byte counts to Update,
 * which formats them into the bound properties. The icon is set from outside, first from a cached
 * image and later when a load finishes.
 */
using System.Windows.Input;
using Avalonia.Media;
using OpenNetMeter.PlatformAbstractions;

namespace OpenNetMeter.ViewModels.MainWindowTabs;

/// <summary>
/// One process row of the Summary tab: this session's bytes and today's totals on the adapter.
/// </summary>
public sealed class SummaryUsageRowViewModel : ViewModelBase
{
    private IImage? icon;
    private string download = string.Empty;
    private string upload = string.Empty;
    private string totalDownload = string.Empty;
    private string totalUpload = string.Empty;

    public SummaryUsageRowViewModel(string name, IExternalLinkService externalLinkService)
    {
        Name = name;
        // The lambda captures the constructor's name argument, so the search always uses the name
        // the row was built with.
        SearchOnlineCommand = new RelayCommand(() => HistoryRowViewModel.SearchOnline(externalLinkService, name));
    }

    public string Name { get; }

    public ICommand SearchOnlineCommand { get; }

    public IImage? Icon { get => icon; set => SetField(ref icon, value); }

    public string Download { get => download; private set => SetField(ref download, value); }

    public string Upload { get => upload; private set => SetField(ref upload, value); }

    public string TotalDownload { get => totalDownload; private set => SetField(ref totalDownload, value); }

    public string TotalUpload { get => totalUpload; private set => SetField(ref totalUpload, value); }

    /// <summary>
    /// Session values are this session's bytes, and today's values are the caller's
    /// stored-plus-unsaved sums. SetField raises a change only for texts that differ, so a row
    /// whose numbers didn't move causes no view update.
    /// </summary>
    internal void Update(long sessionDownload, long sessionUpload, long todayDownload, long todayUpload)
    {
        Download = ByteSizeFormatter.FormatBytes(sessionDownload);
        Upload = ByteSizeFormatter.FormatBytes(sessionUpload);
        TotalDownload = ByteSizeFormatter.FormatBytes(todayDownload);
        TotalUpload = ByteSizeFormatter.FormatBytes(todayUpload);
    }
}
