namespace OpenNetMeter.ViewModels.MainWindowTabs;

/// <summary>
/// One day's bar of the Summary tab's weekly trend; heights are in pixels of the 34-pixel bar row.
/// </summary>
public sealed record WeeklyTrendBarViewModel(
    string Label,
    string Tooltip,
    double BarHeight,
    double DownloadHeight,
    double UploadHeight,
    bool IsZeroLabel);
