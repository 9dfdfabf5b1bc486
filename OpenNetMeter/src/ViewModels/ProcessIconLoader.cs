using System;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.ViewModels;

/// <summary>
/// Fetches a process icon off-thread and hands it to the UI once it resolves. All the
/// history-style views (dashboard, past periods, recording results) deliberately show the
/// default icon first and swap it in afterwards, rather than blocking the UI thread on the
/// (potentially slow, Windows 11-hanging) icon lookup.
/// </summary>
internal static class ProcessIconLoader
{
    /// <summary>
    /// Asks <paramref name="service"/> for the icon behind <paramref name="processName"/>. If it
    /// is already in the cache the result is applied synchronously; otherwise it is applied on a
    /// background continuation, marshalled back to the UI thread via <paramref name="postToUi"/>.
    /// </summary>
    public static void Attach(IProcessIconService service, string processName, Action<IImage?> setIcon,
        Action<Action>? postToUi = null)
    {
        // By default setIcon runs through Avalonia's UI dispatcher. A caller may pass its own
        // poster, for example one that runs the action inline.
        postToUi ??= action => Dispatcher.UIThread.Post(action);

        Task<object?> load = service.LoadIconAsync(processName);
        // A cache hit is applied on the calling thread without posting, so the row shows its real
        // icon on first render. Faulted or cancelled loads fall through to the async path and are
        // logged there.
        if (load.IsCompletedSuccessfully)
        {
            setIcon(load.Result as IImage);
            return;
        }

        // The discarded task never faults, because ApplyWhenLoadedAsync catches every exception
        // itself.
        _ = ApplyWhenLoadedAsync(load, processName, setIcon, postToUi);
    }

    private static async Task ApplyWhenLoadedAsync(Task<object?> load, string processName,
        Action<IImage?> setIcon, Action<Action> postToUi)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation resume on any thread. That is why
            // setIcon is only called through postToUi here.
            object? icon = await load.ConfigureAwait(false);
            postToUi(() => setIcon(icon as IImage));
        }
        catch (Exception ex)
        {
            EventLogger.Error($"Failed to load icon for process '{processName}'", ex, 3001, 0);
            // Leave the icon set by the caller untouched; the default icon on first render is fine.
        }
    }
}
