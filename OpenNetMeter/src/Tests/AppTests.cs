/*
 * Runs the composition on the headless platform and checks that it gives a MainWindow with the
 * Summary, History and Settings tabs and creates usage.db in the app data folder. Also checks that
 * pre-warming a window for a minimized start finishes within a bounded number of rendered frames.
 * The window must stay hidden and never shown until OpenForUser brings it up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using OpenNetMeter.Properties;
using OpenNetMeter.Views;

namespace OpenNetMeter.Tests;

public class AppTests
{
    [AvaloniaFact]
    public void The_app_builds_the_main_window_with_its_three_tabs()
    {
        // The lifetime is never started; Compose is called on it directly, and desktop.MainWindow
        // is set right away only when settings do not ask to start minimized.
        var desktop = new ClassicDesktopStyleApplicationLifetime();

        ((App)Application.Current!).Compose(desktop);

        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        var tabs = window.FindControl<TabControl>("Tabs")!;
        Assert.Equal(["Summary", "History", "Settings"], tabs.Items.Cast<TabItem>().Select(t => t.Header));
        Assert.True(File.Exists(Path.Combine(Global.GetFilePath(), "usage.db")));
    }

    [AvaloniaFact]
    public void The_pre_warm_of_the_main_window_completes_and_leaves_it_hidden_and_usable()
    {
        var window = new MainWindow();
        var preWarm = new MainWindowPreWarm(window);

        Assert.True(preWarm.TryStart(startMinimized: true));
        // At most 50 frames, each a forced render tick followed by pending dispatcher jobs,
        // stopping early once warm-up ends.
        for (var frame = 0; frame < 50 && preWarm.IsWarmingUp; frame++)
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }

        Assert.False(preWarm.IsWarmingUp);
        Assert.False(window.IsVisible);
        Assert.False(window.HasBeenShown);
        // Warm-up is expected to write its completion line to the app's log file.
        Assert.Contains("Startup: main window pre-warmed", File.ReadAllText(Path.Combine(Global.GetFilePath(), "log.txt")));

        preWarm.OpenForUser();
        Assert.True(window.IsVisible);
        Assert.True(window.HasBeenShown);
    }
}
