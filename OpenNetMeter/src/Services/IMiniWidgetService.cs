using Avalonia.Controls;
using System;

namespace OpenNetMeter.Services;

/// <summary>
/// interface for the Mini widget overlay service.
/// </summary>
public interface IMiniWidgetService : IDisposable
{
    /// <summary>fires whenever widget visibility changes (true = shown, false = hidden).</summary>
    event Action<bool>? VisibilityChanged;

    /// <summary>create the widget window if needed and show it. no-op if already visible.</summary>
    void Show();

    /// <summary>hide the widget window. no-op if already hidden.</summary>
    void Hide();

    /// <summary>apply colours/opacity. no-op if the widget is not currently visible.</summary>
    void RefreshAppearance(bool darkMode, int transparency);

    /// <summary>re-snap the widget centred on the tray.</summary>
    void ResetPosition(Window mainWindow);

    /// <summary>nudge the widget back onto the active screen if its saved position is off-screen.</summary>
    void EnsurePositionOnScreen(Window mainWindow);
}
