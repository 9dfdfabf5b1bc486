using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using OpenNetMeter.Services;
using OpenNetMeter.Utilities;
using OpenNetMeter.ViewModels;

namespace OpenNetMeter.Views;

/// <summary>
/// Chart and speeds on top, the Summary, History and Settings tabs below. Also the host of the
/// start-minimized pre-warm.
/// </summary>
public partial class MainWindow : Window, IPreWarmHost
{
    private const int SummaryTabIndex = 0;
    private const int HistoryTabIndex = 1;
    /// <summary>Far outside any screen, where a pre-warm that can't cloak shows the window.</summary>
    private static readonly PixelPoint OffScreen = new(-32000, -32000);

    private PixelPoint restorePosition;
    private bool warmingUp;

    /// <summary>
    /// The XAML loader's constructor; the app builds the window with its view models.
    /// </summary>
    public MainWindow() => InitializeComponent();

    internal MainWindow(SummaryViewModel summary, HistoryViewModel history, SettingsViewModel settings)
        : this()
    {
        DataContext = summary;
        HistoryTab.DataContext = history;
        SettingsTab.DataContext = settings;

        // Window focus and the selected tab decide what the summary refreshes.
        var activityGate = new SummaryActivityGate(summary);
        Activated += (_, _) => activityGate.SetWindowActive(true);
        Deactivated += (_, _) => activityGate.SetWindowActive(false);
        Tabs.PropertyChanged += (_, e) =>
        {
            if (e.Property != SelectingItemsControl.SelectedIndexProperty)
                return;
            activityGate.SetSummaryTabSelected(Tabs.SelectedIndex == SummaryTabIndex);
            if (Tabs.SelectedIndex == HistoryTabIndex)
                history.RefreshProfiles();
        };
        Opened += (_, _) => HasBeenShown |= !warmingUp;
        summary.RecordingFinished += (_, results) => new RecordingResultsWindow(results).Show(this);
    }

    public bool HasBeenShown { get; private set; }

    public void BeginWarmUp()
    {
        warmingUp = true;
        ShowActivated = false;
        ShowInTaskbar = false;
    }

    public bool TryCloak()
        => OperatingSystem.IsWindows() && TryGetPlatformHandle() is { } handle && WindowsDwmCloak.TrySetCloaked(handle.Handle, true);

    public bool TryMoveOffScreen()
    {
        restorePosition = Position;
        Position = OffScreen;
        return true;
    }

    public void WaitForFrames(int count, Action then)
    {
        if (count <= 0)
        {
            then();
            return;
        }

        RequestAnimationFrame(_ => WaitForFrames(count - 1, then));
    }

    public void ScheduleTimeout(TimeSpan delay, Action then) => DispatcherTimer.RunOnce(then, delay);

    public void Uncloak()
    {
        if (TryGetPlatformHandle() is { } handle)
            WindowsDwmCloak.TrySetCloaked(handle.Handle, false);
    }

    public void RestorePosition() => Position = restorePosition;

    public void EndWarmUp()
    {
        warmingUp = false;
        ShowActivated = true;
        ShowInTaskbar = true;
    }

    public void Completed() => StartupTiming.LogMainWindowPreWarmed();

    public void ShowNormally()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        HasBeenShown = true;
    }

    public void LogFailure(string message, Exception ex) => EventLogger.Error(message, ex);
}
