/*
 * Backs the Settings tab over the shared AppSettings. Each getter reads a setting, and each setter
 * goes through Change, which applies the value, saves the file and notifies the view. After a real
 * change, the setter passes the effect to the part concerned: theme service, capture service, mini
 * widget, summary or database. The adapter list is built once in the constructor from the capture
 * service, with an Automatic entry first. The widget's own VisibilityChanged event is written back
 * into the setting, so ShowWidget follows the widget when it is shown or hidden elsewhere.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using OpenNetMeter.Models;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Properties;
using OpenNetMeter.Services;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.ViewModels;

/// <summary>
/// The Settings tab. Every change is saved to the settings file and applied at once.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Automatic has an empty id, and the code treats an empty PinnedAdapterId as no pinned
    /// adapter. SelectedAdapter also stores an empty name for it.
    /// </summary>
    private static readonly AdapterChoice Automatic = new(string.Empty, "Automatic");

    private readonly AppSettings settings;
    private readonly IThemeService themeService;
    private readonly INetworkCaptureService capture;
    private readonly IMiniWidgetService miniWidget;
    private readonly SummaryViewModel summary;
    private readonly string dbPath;
    private AdapterChoice selectedAdapter;

    internal SettingsViewModel(
        AppSettings settings,
        IThemeService themeService,
        INetworkCaptureService capture,
        IMiniWidgetService miniWidget,
        SummaryViewModel summary,
        string dbPath,
        IExternalLinkService externalLinkService)
    {
        this.settings = settings;
        this.themeService = themeService;
        this.capture = capture;
        this.miniWidget = miniWidget;
        this.summary = summary;
        this.dbPath = dbPath;
        SupportCommand = new RelayCommand(() => externalLinkService.Open(ExternalLinks.SupportUri));

        // Automatic goes in first, so with no pinned adapter the First lookup below matches it
        // before any other entry.
        Adapters.Add(Automatic);
        foreach (var adapter in capture.GetAvailableAdapters())
            Adapters.Add(new AdapterChoice(adapter.Id, adapter.DisplayName));
        // A pinned adapter that is down now still shows as the selection.
        if (settings.PinnedAdapterId.Length > 0 && Adapters.All(a => a.Id != settings.PinnedAdapterId))
            Adapters.Add(new AdapterChoice(settings.PinnedAdapterId, settings.PinnedAdapterName));
        // First throws when nothing matches. The two steps above put the pinned id, empty or not,
        // into the list before this lookup.
        selectedAdapter = Adapters.First(a => a.Id == settings.PinnedAdapterId);

        // Keeps the setting in step when the widget changes visibility by itself. The equality
        // check skips a second save when ShowWidget has already stored the same value.
        miniWidget.VisibilityChanged += visible =>
        {
            if (settings.MiniWidgetVisible == visible)
                return;
            settings.MiniWidgetVisible = visible;
            settings.Save();
            OnPropertyChanged(nameof(ShowWidget));
        };
    }

    /// <summary>
    /// The labels follow the order of HistoryRetention.Options, so a list index here is the index
    /// SelectedRetentionIndex looks up.
    /// </summary>
    public IReadOnlyList<string> RetentionOptions { get; } = HistoryRetention.Options.Select(o => o.Label).ToList();
    public IReadOnlyList<SpeedMagnitude> SpeedMagnitudes { get; } = Enum.GetValues<SpeedMagnitude>();
    public ObservableCollection<AdapterChoice> Adapters { get; } = [];
    public ICommand SupportCommand { get; }

    public bool DarkMode
    {
        get => settings.DarkMode;
        set
        {
            // The theme is applied and the widget recoloured only after a real change. The widget
            // keeps the saved transparency.
            if (!Change(settings.DarkMode != value, () => settings.DarkMode = value))
                return;
            themeService.ApplyDarkMode(value);
            miniWidget.RefreshAppearance(value, settings.MiniWidgetTransparency);
        }
    }

    /// <summary>
    /// A shorter retention deletes the older days at once.
    /// </summary>
    public int SelectedRetentionIndex
    {
        // The stored day count is normalized before the lookup, so the list shows the option that
        // value maps to.
        get => HistoryRetention.IndexOf(HistoryRetention.Normalize(settings.HistoryRetentionDays));
        set
        {
            // Indexes outside the options are ignored, such as the -1 a list control reports when
            // it has no selection.
            if (value < 0 || value >= HistoryRetention.Options.Length)
                return;
            var oldDays = settings.HistoryRetentionDays;
            var newDays = HistoryRetention.Options[value].Days;
            if (!Change(oldDays != newDays, () => settings.HistoryRetentionDays = newDays))
                return;
            // Days are deleted only when the new period is shorter and yields a cutoff; a longer
            // period deletes nothing. The new retention is saved before DeleteBefore runs.
            if (HistoryRetention.IsShorter(newDays, oldDays) && HistoryRetention.GetCutoff(DateTime.Today, newDays) is { } cutoff)
                UsageDatabase.DeleteBefore(dbPath, cutoff);
        }
    }

    public SpeedMagnitude SelectedSpeedMagnitude
    {
        get => settings.SpeedMagnitude;
        set => Change(settings.SpeedMagnitude != value, () => settings.SpeedMagnitude = value);
    }

    /// <summary>
    /// Automatic, or an adapter pinned by id; a change selects the adapter again at once.
    /// </summary>
    public AdapterChoice SelectedAdapter
    {
        get => selectedAdapter;
        set
        {
            // A null value is ignored. A real adapter stores its label as the pinned name, while
            // Automatic stores an empty name. After a change, the capture service re-selects its
            // adapter and the summary's warning is recomputed against the new pin.
            if (value is null || !Change(value != selectedAdapter, () =>
                {
                    selectedAdapter = value;
                    settings.PinnedAdapterId = value.Id;
                    settings.PinnedAdapterName = value.Id.Length > 0 ? value.Label : string.Empty;
                }))
                return;
            capture.RefreshAdapterSelection();
            summary.RefreshPinnedAdapterWarning();
        }
    }

    public bool StartMinimized
    {
        get => settings.StartMinimized;
        set => Change(settings.StartMinimized != value, () => settings.StartMinimized = value);
    }

    public bool ShowWidget
    {
        get => settings.MiniWidgetVisible;
        set
        {
            // The setting is saved before Show or Hide. If they raise VisibilityChanged, the
            // handler finds the value already equal and returns without saving again.
            if (!Change(settings.MiniWidgetVisible != value, () => settings.MiniWidgetVisible = value))
                return;
            if (value)
                miniWidget.Show();
            else
                miniWidget.Hide();
        }
    }

    public int WidgetTransparency
    {
        get => settings.MiniWidgetTransparency;
        set
        {
            // Each transparency step saves the file, and the widget is redrawn with the current
            // dark-mode setting.
            if (Change(settings.MiniWidgetTransparency != value, () => settings.MiniWidgetTransparency = value))
                miniWidget.RefreshAppearance(settings.DarkMode, value);
        }
    }

    /// <summary>
    /// Applies and saves a changed setting and tells the view; false when nothing changed.
    /// </summary>
    private bool Change(bool changed, Action apply, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // The caller computes whether the value differs, and apply runs only when it does.
        // CallerMemberName fills in the calling property's name, so the notification goes to that
        // property.
        if (!changed)
            return false;
        apply();
        settings.Save();
        OnPropertyChanged(propertyName);
        return true;
    }
}
