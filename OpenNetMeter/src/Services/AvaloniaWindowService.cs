/*
 * Minimizes or closes the desktop main window, which it finds through the current Avalonia
 * application's lifetime. Each call silently does nothing when there is no current application,
 * the lifetime is not the classic desktop kind, or no main window is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using OpenNetMeter.PlatformAbstractions;

namespace OpenNetMeter.Services;

public sealed class AvaloniaWindowService : IWindowService
{
    public void MinimizeMainWindow()
    {
        if (GetMainWindow() is { } mainWindow)
            mainWindow.WindowState = WindowState.Minimized;
    }

    public void CloseMainWindow()
    {
        if (GetMainWindow() is { } mainWindow)
            mainWindow.Close();
    }

    public void ShowAbout()
    {
        // There is no About window, so this does nothing.
    }

    private static Window? GetMainWindow()
    {
        return (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }
}
