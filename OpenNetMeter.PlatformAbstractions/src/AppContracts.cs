/*
 * Defines the plain data types and interfaces that let the app's logic reach network capture,
 * windows, process icons, startup registration, UI dispatching, file dialogs and links. The
 * capture service pushes adapter snapshots and per-process traffic batches through events, while
 * the other services are called on demand.
 */
namespace OpenNetMeter.PlatformAbstractions;

public readonly record struct ProcessTraffic(string Name, long Received, long Sent);

public sealed class NetworkSnapshotChangedEventArgs(string adapterName, string adapterId) : EventArgs
{
    public string AdapterName { get; } = adapterName;
    public string AdapterId { get; } = adapterId;
}

public sealed class NetworkTrafficBatchEventArgs(IReadOnlyList<ProcessTraffic> traffic) : EventArgs
{
    public IReadOnlyList<ProcessTraffic> Traffic { get; } = traffic;
}

public sealed record NetworkAdapterOption(string Id, string DisplayName);
public sealed record FileTypeOption(string Name, string Extension);

/// <summary>
/// Explicit values keep integer conversions stable even if members are reordered.
/// </summary>
public enum UiVisibility
{
    Hidden = 0,
    Visible = 1,
    Collapsed = 2
}

public interface INetworkCaptureService : IDisposable
{
    event EventHandler<NetworkSnapshotChangedEventArgs> NetworkChanged;
    event EventHandler<NetworkTrafficBatchEventArgs> TrafficBatchObserved;
    /// <summary>
    /// Uses the same type as NetworkChanged, so polling and event handlers read the same adapter
    /// name and id pair.
    /// </summary>
    NetworkSnapshotChangedEventArgs CurrentSnapshot { get; }
    void Start();
    void Stop();
    IReadOnlyList<NetworkAdapterOption> GetAvailableAdapters();
    void RefreshAdapterSelection();
}

public interface IWindowService
{
    void MinimizeMainWindow();
    void CloseMainWindow();
    void ShowAbout();
}

public interface IProcessIconService
{
    /// <summary>
    /// Returning object? keeps the icon type out of this layer.
    /// </summary>
    object? GetCachedIcon(string processName);
    Task<object?> LoadIconAsync(string processName);
}

public interface IStartupRegistrationService
{
    bool IsEnabled();
    void SetEnabled(bool enabled, bool startMinimized);
    void RepairIfStale(bool startMinimized);
}

public interface IUiDispatcher
{
    /// <summary>
    /// Lets callers run work directly when CheckAccess is true, or queue it with Post otherwise.
    /// </summary>
    bool CheckAccess();
    void Post(Action action);
}

public interface IFileSaveDialogService
{
    /// <summary>
    /// The result is nullable, so callers must handle a null path.
    /// </summary>
    Task<string?> PickSavePathAsync(string title, string suggestedFileName, IReadOnlyList<FileTypeOption> fileTypes);
}

public interface IFileRevealService
{
    void Reveal(string filePath);
}

public interface IExternalLinkService
{
    void Open(string uri);
}
