using Avalonia;
using Avalonia.Threading;
using OpenNetMeter.Services;

namespace OpenNetMeter;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Named events exist only on Windows; elsewhere the app runs unguarded.
        SingleInstanceGuard? guard = null;
        if (OperatingSystem.IsWindows())
        {
            guard = SingleInstanceGuard.TryAcquire(activateExisting: true);
            if (guard is null)
                return;
            // A second launch brings this instance's main window up.
            guard.ListenForActivation(() => Dispatcher.UIThread.Post(() => (Application.Current as App)?.OpenMainWindow()));
        }

        using (guard)
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
