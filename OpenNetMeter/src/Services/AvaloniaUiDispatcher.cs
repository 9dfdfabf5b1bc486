using Avalonia.Threading;
using OpenNetMeter.PlatformAbstractions;

namespace OpenNetMeter.Services;

/// <summary>
/// <see cref="IUiDispatcher"/> over Avalonia's UI thread dispatcher.
/// </summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
