/*
 * Keeps one running instance per user session by creating a named mutex and using its creation
 * flag to mark the first process. A later launch can signal a named auto-reset event, which the
 * first instance waits on through the thread pool. TryAcquire either returns a guard that owns
 * both handles, or disposes them and returns null. On the returned guard, ListenForActivation
 * registers the wait, and Dispose unregisters it before closing the handles.
 */
using OpenNetMeter.Utilities;

namespace OpenNetMeter.Services;

/// <summary>
/// Ensures a single running OpenNetMeter instance per user session.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private const string DefaultNamePrefix = @"Local\OpenNetMeter";
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activateEvent;
    private RegisteredWaitHandle? _activationRegistration;

    private SingleInstanceGuard(Mutex mutex, EventWaitHandle activateEvent)
    {
        _mutex = mutex;
        _activateEvent = activateEvent;
    }

    /// <summary>
    /// Returns a guard if first instance; null if another instance is running.
    /// </summary>
    public static SingleInstanceGuard? TryAcquire(bool activateExisting)
        => TryAcquire(activateExisting, DefaultNamePrefix);

    internal static SingleInstanceGuard? TryAcquire(bool activateExisting, string namePrefix)
    {
        Mutex? mutex = null;
        EventWaitHandle? activateEvent = null;
        try
        {
            // createdNew is true only when no handle with this name already exists in the
            // session-local namespace. The mutex is never waited on, because its existence alone
            // marks the running instance.
            mutex = new Mutex(false, namePrefix + ".SingleInstance", out bool createdNew);
            activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, namePrefix + ".Activate");
            if (createdNew)
                return new SingleInstanceGuard(mutex, activateEvent);

            // Set releases the first instance's registered wait once, because the event is
            // auto-reset.
            if (activateExisting)
                activateEvent.Set();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            EventLogger.Error("Another OpenNetMeter instance is running; could not open its single-instance handles", ex, 3001);
        }

        // Reached by a second instance or after a failure. Closing this process's handles leaves
        // the other instance's objects alive.
        activateEvent?.Dispose();
        mutex?.Dispose();
        return null;
    }

    public void ListenForActivation(Action onActivate)
    {
        // Any earlier registration is dropped, so one signal runs only the newest callback.
        _activationRegistration?.Unregister(null);
        _activationRegistration = ThreadPool.RegisterWaitForSingleObject(
            _activateEvent,
            (_, _) => onActivate(),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    public void Dispose()
    {
        // The wait is unregistered before the event is closed, so it never runs against a disposed
        // handle.
        _activationRegistration?.Unregister(null);
        _activateEvent.Dispose();
        _mutex.Dispose();
    }
}
