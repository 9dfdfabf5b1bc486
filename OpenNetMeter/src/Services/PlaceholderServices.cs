/*
 * Implements platform service interfaces with members that return at once and have no other
 * effect. Queries give false, null or an empty list; setters, show, hide and dispose do nothing;
 * and the event accessors with empty bodies drop their handlers. Only the capture service keeps
 * state, a started flag.
 */
using Avalonia.Controls;
using Avalonia;
using OpenNetMeter.PlatformAbstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.Services;

public sealed class PlaceholderFileSaveDialogService : IFileSaveDialogService
{
    public Task<string?> PickSavePathAsync(string title, string suggestedFileName, IReadOnlyList<FileTypeOption> fileTypes)
    {
        // Completes at once with null and shows no dialog.
        return Task.FromResult<string?>(null);
    }
}

public sealed class PlaceholderStartupRegistrationService : IStartupRegistrationService
{
    public bool IsEnabled()
    {
        // Always reports that startup registration is off, whatever SetEnabled was last given.
        return false;
    }

    public void SetEnabled(bool enabled, bool startMinimized)
    {
    }

    public void RepairIfStale(bool startMinimized)
    {
    }
}

public sealed class PlaceholderNetworkCaptureService : INetworkCaptureService, IDisposable
{
    private bool started;
    /// <summary>
    /// NetworkChanged is the only event in this file that stores its handlers, so it is the only
    /// one that can fire.
    /// </summary>
    public event EventHandler<NetworkSnapshotChangedEventArgs>? NetworkChanged;
    /// <summary>
    /// The empty add and remove accessors never store a handler, so this event can never be raised.
    /// </summary>
    public event EventHandler<NetworkTrafficBatchEventArgs>? TrafficBatchObserved
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Stays null even after Start has raised NetworkChanged.
    /// </summary>
    public NetworkSnapshotChangedEventArgs? CurrentSnapshot => null;

    /// <summary>
    /// The first Start raises NetworkChanged once, with two empty strings. Further calls do nothing
    /// until Stop clears the flag, after which the next Start raises the event again.
    /// </summary>
    public void Start()
    {
        if (started)
            return;

        started = true;
        NetworkChanged?.Invoke(this, new NetworkSnapshotChangedEventArgs(string.Empty, string.Empty));
    }

    public void Stop()
    {
        started = false;
    }

    public IReadOnlyList<NetworkAdapterOption> GetAvailableAdapters()
    {
        return Array.Empty<NetworkAdapterOption>();
    }

    public void RefreshAdapterSelection()
    {
    }

    /// <summary>
    /// Disposing only clears the started flag, the same as Stop.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}

public sealed class PlaceholderProcessIconService : IProcessIconService
{
    public object? GetCachedIcon(string processName)
    {
        return null;
    }

    public Task<object?> LoadIconAsync(string processName)
    {
        return Task.FromResult<object?>(null);
    }
}

public sealed class PlaceholderTrayNotificationService : ITrayNotificationService, IDisposable
{
    public void ShowMinimizedToTrayOnce(Window mainWindow)
    {
    }

    public void Dispose()
    {
        // Nothing to dispose.
    }
}

public sealed class PlaceholderFileRevealService : IFileRevealService
{
    public void Reveal(string filePath)
    {
    }
}

public sealed class PlaceholderTrayService : ITrayService, IDisposable
{
    public void Dispose()
    {
        // Nothing to dispose.
    }
}

public sealed class PlaceholderMiniWidgetService : IMiniWidgetService, IDisposable
{
    /// <summary>
    /// Subscribing has no effect, so visibility-change handlers are never called.
    /// </summary>
    public event Action<bool>? VisibilityChanged
    {
        add { }
        remove { }
    }

    public void Show()
    {
    }

    public void Hide()
    {
    }

    public void RefreshAppearance(bool darkMode, int transparency)
    {
    }

    public void ResetPosition(Window mainWindow)
    {
    }

    public void EnsurePositionOnScreen(Window mainWindow)
    {
    }

    public void Dispose()
    {
        // Nothing to dispose.
    }
}
