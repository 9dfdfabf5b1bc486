using Avalonia.Controls;
using System;

namespace OpenNetMeter.Services;

/// <summary>
/// interface for the tray notification service.
/// </summary>
public interface ITrayNotificationService : IDisposable
{
    /// <summary>show the one-time balloon tip telling the user the app has minimised to tray (no-op if already shown before).</summary>
    void ShowMinimizedToTrayOnce(Window mainWindow);
}
