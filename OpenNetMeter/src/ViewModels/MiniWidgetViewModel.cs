/*
 * Drives the mini widget window. Its speed and total texts come from a MiniWidgetSync built over
 * the shared SummaryViewModel. The sync is given a check of the current mode and the Apply
 * callback, which copies a MiniWidgetTexts bundle into bound properties. The usage mode, pin state
 * and chosen start day live in AppSettings and are saved on each real change. A mode change
 * re-runs the sync so the totals switch at once. ApplyAppearance rebuilds the background and pin
 * brushes, and Dispose passes through to the sync.
 */
using System.Windows.Input;
using Avalonia.Media;
using OpenNetMeter.Models;
using OpenNetMeter.Properties;

namespace OpenNetMeter.ViewModels;

/// <summary>
/// The mini widget: live speeds, and either the session totals or the totals since a chosen day,
/// through a <see cref="MiniWidgetSync"/> on the summary.
/// </summary>
public sealed class MiniWidgetViewModel : ViewModelBase, IDisposable
{
    /// <summary>A map pin: round head, narrow neck, pointed tip.</summary>
    private static readonly Geometry PinGeometry = Geometry.Parse("M8,1 A4,4 0 1 1 7.99,1 Z M7,8.5 L9,8.5 L8.4,15 L7.6,15 Z");

    private readonly SummaryViewModel summary;
    private readonly AppSettings settings;
    private readonly Func<DateTime?, DateTime, DateTime, Task<DateTime?>> pickDate;
    private readonly MiniWidgetSync sync;
    private string downloadSpeedText = string.Empty;
    private string uploadSpeedText = string.Empty;
    private string selectedDateHeader = string.Empty;
    private string totalLabel = string.Empty;
    private string totalToolTip = string.Empty;
    private string downloadTotalText = string.Empty;
    private string uploadTotalText = string.Empty;
    private IBrush backgroundBrush = Brushes.Transparent;
    private IImage? pinIcon;

    /// <param name="pickDate">Asks the user for a day between the first two dates (no lower
    /// bound when null), starting at the third; null when cancelled.</param>
    internal MiniWidgetViewModel(
        SummaryViewModel summary,
        AppSettings settings,
        Action openMainWindow,
        Action hide,
        Func<DateTime?, DateTime, DateTime, Task<DateTime?>> pickDate)
    {
        this.summary = summary;
        this.settings = settings;
        this.pickDate = pickDate;
        OpenMainWindowCommand = new RelayCommand(openMainWindow);
        HideCommand = new RelayCommand(hide);
        ChooseDateCommand = new RelayCommand(async () => await ChooseDateAsync());
        // The sync reads the mode through the IsSelectedDateSelected lambda each time it runs, so
        // it sees the current setting rather than a value taken here. The first Sync fills the
        // texts so they don't stay empty.
        sync = new MiniWidgetSync(summary, () => IsSelectedDateSelected, Apply);
        sync.Sync();
        ApplyAppearance(settings.DarkMode, settings.MiniWidgetTransparency);
    }

    public ICommand OpenMainWindowCommand { get; }
    public ICommand HideCommand { get; }
    public ICommand ChooseDateCommand { get; }
    public string DownloadSpeedText { get => downloadSpeedText; private set => SetField(ref downloadSpeedText, value); }
    public string UploadSpeedText { get => uploadSpeedText; private set => SetField(ref uploadSpeedText, value); }
    public string SelectedDateHeader { get => selectedDateHeader; private set => SetField(ref selectedDateHeader, value); }
    public string TotalLabel { get => totalLabel; private set => SetField(ref totalLabel, value); }
    public string TotalToolTip { get => totalToolTip; private set => SetField(ref totalToolTip, value); }
    public string DownloadTotalText { get => downloadTotalText; private set => SetField(ref downloadTotalText, value); }
    public string UploadTotalText { get => uploadTotalText; private set => SetField(ref uploadTotalText, value); }
    public IBrush BackgroundBrush { get => backgroundBrush; private set => SetField(ref backgroundBrush, value); }
    public IImage? PinIcon { get => pinIcon; private set => SetField(ref pinIcon, value); }

    /// <summary>
    /// The two mode properties mirror one stored setting. Setting either to false does nothing, so
    /// only the option being turned on changes the mode.
    /// </summary>
    public bool IsCurrentSessionSelected
    {
        get => !IsSelectedDateSelected;
        set
        {
            if (value)
                SetMode(MiniWidgetUsageFrom.ModeSession);
        }
    }

    public bool IsSelectedDateSelected
    {
        // The stored mode goes through NormalizeMode before the comparison, so the check is made
        // on its normalized form rather than the raw setting.
        get => MiniWidgetUsageFrom.NormalizeMode(settings.MiniWidgetUsageMode) == MiniWidgetUsageFrom.ModeUsageFrom;
        set
        {
            if (value)
                SetMode(MiniWidgetUsageFrom.ModeUsageFrom);
        }
    }

    /// <summary>A pinned widget can't be dragged.</summary>
    public bool IsPinned
    {
        get => settings.MiniWidgetPinned;
        set
        {
            // The early return keeps a repeated set from saving the file and raising
            // notifications. PinToolTip is raised as well because it is computed from IsPinned.
            if (settings.MiniWidgetPinned == value)
                return;
            settings.MiniWidgetPinned = value;
            settings.Save();
            OnPropertyChanged();
            OnPropertyChanged(nameof(PinToolTip));
        }
    }

    public string PinToolTip => IsPinned ? "Unpin to allow dragging" : "Pin in place";

    /// <summary>
    /// Colours follow dark mode; transparency (0 to 100) fades the background.
    /// </summary>
    internal void ApplyAppearance(bool darkMode, int transparency)
    {
        // Transparency 0 gives alpha 255 (opaque) and 100 gives 0. For 25: 255 * 75 = 19125,
        // divided by 100.0 is 191.25, which rounds to 191.
        var alpha = (byte)Math.Round(255 * (100 - transparency) / 100.0);
        BackgroundBrush = new SolidColorBrush(darkMode ? Color.FromArgb(alpha, 0x20, 0x20, 0x20) : Color.FromArgb(alpha, 0xF7, 0xF8, 0xFA));
        // A new DrawingImage is built on each call so the pin takes the foreground colour for the
        // mode. Only the static geometry is shared.
        PinIcon = new DrawingImage(new GeometryDrawing
        {
            Geometry = PinGeometry,
            Brush = new SolidColorBrush(darkMode ? Color.FromRgb(0xF0, 0xF0, 0xF0) : Color.FromRgb(0x1F, 0x29, 0x37))
        });
    }

    public void Dispose() => sync.Dispose();

    private void SetMode(int mode)
    {
        // An unchanged mode returns with no save and no notification. Both mode properties are
        // raised because they derive from the same setting. Sync runs last so the texts follow the
        // saved mode.
        if (settings.MiniWidgetUsageMode == mode)
            return;
        settings.MiniWidgetUsageMode = mode;
        settings.Save();
        OnPropertyChanged(nameof(IsCurrentSessionSelected));
        OnPropertyChanged(nameof(IsSelectedDateSelected));
        sync.Sync();
    }

    /// <summary>
    /// The chosen day switches the totals to "usage from" that day.
    /// </summary>
    private async Task ChooseDateAsync()
    {
        var today = DateTime.Today;
        // The lower bound is today's retention cutoff, null when there is none, which matches
        // pickDate's unbounded case. The upper bound is today, and the picker opens on the day
        // currently in effect.
        var picked = await pickDate(HistoryRetention.GetCutoff(today, settings.HistoryRetentionDays), today, summary.WidgetUsageFromDate);
        if (picked is not { } date)
            return;
        // The day is stored on the summary before the mode switches, so SetMode's sync already
        // counts from the new day. If the mode was already usage-from, SetMode returns without
        // syncing. The refresh then rests on SetWidgetUsageFrom, which recomputes the totals and
        // raises WidgetStateChanged.
        summary.SetWidgetUsageFrom(date);
        SetMode(MiniWidgetUsageFrom.ModeUsageFrom);
    }

    /// <summary>
    /// This is the callback given to the sync. Each setter raises a change only for texts that
    /// differ. The usage-from option's header comes from the bundle's UsageFromMenuHeader.
    /// </summary>
    private void Apply(MiniWidgetTexts texts)
    {
        DownloadSpeedText = texts.DownloadSpeedText;
        UploadSpeedText = texts.UploadSpeedText;
        SelectedDateHeader = texts.UsageFromMenuHeader;
        TotalLabel = texts.TotalLabel;
        TotalToolTip = texts.TotalToolTip;
        DownloadTotalText = texts.TotalDownloadText;
        UploadTotalText = texts.TotalUploadText;
    }
}
