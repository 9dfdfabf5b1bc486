/*
 * Builds the application's object graph, but only when running under the classic desktop lifetime.
 * It loads settings, applies the theme, and creates the usage database, trimming rows older than
 * the retention cutoff. It then builds the capture service, view models, mini widget and main
 * window and wires them together. The main window is assigned either directly or, when the app is
 * set to start minimized, on a posted dispatcher job that pre-warms it hidden. On exit, usage is
 * saved, capture and widget are disposed and settings are written, in that order, and capture is
 * started only after everything given to it exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using OpenNetMeter.Models;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Properties;
using OpenNetMeter.Services;
using OpenNetMeter.Utilities;
using OpenNetMeter.ViewModels;
using OpenNetMeter.Views;

namespace OpenNetMeter;

public partial class App : Application
{
    /// <summary>
    /// Set by Compose; while it is null, OpenMainWindow does nothing, as under lifetimes that never
    /// call Compose.
    /// </summary>
    private MainWindowPreWarm? preWarm;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // The composition root runs for the desktop lifetime only, so headless tests can use this App.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            Compose(desktop);

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Brings the main window up, after a start-minimized pre-warm has finished.
    /// </summary>
    internal void OpenMainWindow() => preWarm?.OpenForUser();

    /// <summary>
    /// Internal so tests can run it against a lifetime they create, without starting the app.
    /// </summary>
    internal void Compose(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var settings = AppSettings.Load(AppSettings.DefaultPath);
        var themeService = new AvaloniaThemeService(this);
        themeService.ApplyDarkMode(settings.DarkMode);

        var dbPath = UsageDatabase.ResolveDatabasePath();
        UsageDatabase.EnsureCreated(dbPath);
        // GetCutoff yields no value when nothing should be trimmed; otherwise usage dated before
        // the cutoff is deleted at every start.
        if (HistoryRetention.GetCutoff(DateTime.Today, settings.HistoryRetentionDays) is { } cutoff)
            UsageDatabase.DeleteBefore(dbPath, cutoff);

        // The pinned id is read through a lambda, so a later change to settings.PinnedAdapterId is
        // picked up at the next adapter selection without rebuilding the capture.
        var capture = new NetworkProcess(CreateCaptureSession, () => settings.PinnedAdapterId);
        IProcessIconService icons = OperatingSystem.IsWindows() ? new WindowsProcessIconService() : new PlaceholderProcessIconService();
        var links = new ExternalLinkService();
        var reveal = new FileRevealService();
        var saveDialog = new AvaloniaFileSaveDialogService();
        var dispatcher = new AvaloniaUiDispatcher();

        var summary = new SummaryViewModel(capture, settings, dbPath, dispatcher, icons, links, saveDialog, reveal);
        var history = new HistoryViewModel(dbPath, icons, links, saveDialog, reveal);
        // Declared before the widget because the widget's getter captures this variable; it is
        // assigned further down, and the widget only calls the getter from Show, which runs after
        // that assignment.
        MainWindow? mainWindow = null;
        var widget = new MiniWidgetService(settings, summary, () => mainWindow!, OpenMainWindow);
        var settingsViewModel = new SettingsViewModel(settings, themeService, capture, widget, summary, dbPath, links);
        mainWindow = new MainWindow(summary, history, settingsViewModel);
        StartupTiming.LogMainWindowBuilt();
        preWarm = new MainWindowPreWarm(mainWindow);

        // Closing the main window ends the app and raises Exit, which runs the shutdown steps
        // below.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        if (settings.StartMinimized)
        {
            // Set after the lifetime's start, which would otherwise show it.
            Dispatcher.UIThread.Post(() =>
            {
                desktop.MainWindow = mainWindow;
                preWarm.TryStart(startMinimized: true);
            });
        }
        else
        {
            desktop.MainWindow = mainWindow;
        }

        if (settings.MiniWidgetVisible)
            widget.Show();

        // Settings are saved last, after the widget is closed, so widget coordinates recorded by
        // its move handler are included.
        desktop.Exit += (_, _) =>
        {
            summary.SaveUsage();
            capture.Dispose();
            widget.Dispose();
            settings.Save();
        };
        capture.Start();
    }

    /// <summary>
    /// Windows uses the kernel event trace; every other platform gets the replay session.
    /// </summary>
    private static IKernelCaptureSession CreateCaptureSession(PacketHandler handler)
        => OperatingSystem.IsWindows() ? new EtwKernelCaptureSession(handler) : new ReplayKernelCaptureSession(handler);
}
