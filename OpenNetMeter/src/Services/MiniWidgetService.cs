/*
 * Creates the widget window and its view model on first Show and reuses them afterwards. On
 * creation the window goes to the saved coordinates, or back to the default spot if they lie on no
 * screen, or to the bottom right of the main window's screen. Each later move is recorded into
 * settings. Show and Hide raise VisibilityChanged only when visibility actually changes.
 * Appearance is applied only while the window is visible, so Show reapplies it from settings. The
 * view model is given Hide and a date picker that opens a dialog owned by the widget window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using OpenNetMeter.Properties;
using OpenNetMeter.Utilities;
using OpenNetMeter.ViewModels;
using OpenNetMeter.Views;

namespace OpenNetMeter.Services;

/// <summary>
/// Owns the mini widget window: created on first show, placed where the settings keep it, or at
/// the bottom right of the main window's screen.
/// </summary>
internal sealed class MiniWidgetService : IMiniWidgetService
{
    /// <summary>Gap kept between the widget and the edges of the working area.</summary>
    private const int EdgeMargin = 8;

    private readonly AppSettings settings;
    private readonly SummaryViewModel summary;
    private readonly Func<Window> getMainWindow;
    private readonly Action openMainWindow;
    /// <summary>
    /// Built once; Hide keeps it, so a later Show reuses the window and its view model.
    /// </summary>
    private MiniWidgetWindow? window;
    private MiniWidgetViewModel? viewModel;

    public MiniWidgetService(AppSettings settings, SummaryViewModel summary, Func<Window> getMainWindow, Action openMainWindow)
    {
        this.settings = settings;
        this.summary = summary;
        this.getMainWindow = getMainWindow;
        this.openMainWindow = openMainWindow;
    }

    public event Action<bool>? VisibilityChanged;

    internal MiniWidgetWindow? WidgetWindow => window;

    public void Show()
    {
        // Already visible: nothing to do and no repeated event.
        if (window is { IsVisible: true })
            return;

        if (window is null)
        {
            window = new MiniWidgetWindow();
            viewModel = new MiniWidgetViewModel(summary, settings, openMainWindow, Hide, PickDateAsync);
            window.DataContext = viewModel;
            var mainWindow = getMainWindow();
            if (settings.MiniWidgetX is { } x && settings.MiniWidgetY is { } y)
            {
                window.Position = new PixelPoint(x, y);
                // Saved coordinates may fall outside every screen present now, which would leave
                // the widget unreachable.
                EnsurePositionOnScreen(mainWindow);
            }
            else
            {
                ResetPosition(mainWindow);
            }

            // Each move writes the point into settings, which are saved on exit.
            window.PositionChanged += (_, e) =>
            {
                settings.MiniWidgetX = e.Point.X;
                settings.MiniWidgetY = e.Point.Y;
            };
        }

        window.Show();
        // Called after Show because RefreshAppearance returns early while the window is hidden.
        RefreshAppearance(settings.DarkMode, settings.MiniWidgetTransparency);
        StartupTiming.LogWidgetShown();
        VisibilityChanged?.Invoke(true);
    }

    public void Hide()
    {
        if (window is not { IsVisible: true })
            return;

        window.Hide();
        VisibilityChanged?.Invoke(false);
    }

    public void RefreshAppearance(bool darkMode, int transparency)
    {
        // While hidden, changes are ignored; the next Show applies the current settings.
        if (window is not { IsVisible: true })
            return;

        window.RequestedThemeVariant = darkMode ? ThemeVariant.Dark : ThemeVariant.Light;
        viewModel?.ApplyAppearance(darkMode, transparency);
    }

    public void ResetPosition(Window mainWindow)
    {
        // Uses the main window's screen, else the primary screen; with no window or no screen the
        // position is left unchanged.
        if (window is null || (mainWindow.Screens.ScreenFromWindow(mainWindow) ?? mainWindow.Screens.Primary) is not { } screen)
            return;

        var area = screen.WorkingArea;
        // Width and Height are device-independent, so they are scaled to pixels to match
        // WorkingArea: 200×80 at scaling 1.5 is 300×120, and a working area ending at 1920, 1040
        // gives position (1612, 912).
        var size = PixelSize.FromSize(new Size(window.Width, window.Height), screen.Scaling);
        window.Position = new PixelPoint(area.Right - size.Width - EdgeMargin, area.Bottom - size.Height - EdgeMargin);
    }

    public void EnsurePositionOnScreen(Window mainWindow)
    {
        if (window is null)
            return;

        var position = window.Position;
        // Checks only the top-left point against the full bounds of each screen.
        if (!mainWindow.Screens.All.Any(s => s.Bounds.Contains(position)))
            ResetPosition(mainWindow);
    }

    public void Dispose()
    {
        viewModel?.Dispose();
        window?.Close();
    }

    private async Task<DateTime?> PickDateAsync(DateTime? earliest, DateTime latest, DateTime current)
        => window is null ? null : await new DatePickDialog(earliest, latest, current).ShowDialog<DateTime?>(window);
}
