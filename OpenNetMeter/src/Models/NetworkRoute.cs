using System.Net;
using System.Runtime.InteropServices;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.Models;

/// <summary>
/// IP-helper route lookups on Windows.
/// </summary>
internal static class NetworkRoute
{
    /// <summary>
    /// No packet is ever sent to this address; it only picks the route the IP helper would use for
    /// a remote IPv4 destination, and so the adapter carrying the default route.
    /// </summary>
    private const string ProbeAddress = "203.0.113.1";
    private const ushort AfInet = 2;

    /// <summary>
    /// Resolves the interface index of the best IPv4 route to a remote destination.
    /// </summary>
    /// <returns>The interface index, or <c>null</c> when no route exists or the lookup fails.</returns>
    public static int? GetBestInterfaceIndex()
    {
        try
        {
            // GetAddressBytes yields network byte order, and reading those four bytes as a UInt32
            // keeps that byte order, which is the form GetBestInterface expects for its address
            // argument.
            var destination = BitConverter.ToUInt32(IPAddress.Parse(ProbeAddress).GetAddressBytes(), 0);
            var result = GetBestInterface(destination, out var interfaceIndex);
            // Any non-zero Win32 result, including no route at all, maps to null rather than an
            // exception.
            return result == 0 ? (int)interfaceIndex : null;
        }
        catch (Exception ex)
        {
            EventLogger.Error("Failed to look up the best network route", ex);
            return null;
        }
    }

    /// <summary>
    /// Subscribes for IPv4 route-table changes.
    /// </summary>
    /// <param name="onChange">Delegate invoked on whatever thread iphlpapi uses for notifications.</param>
    /// <returns>A disposable subscription, or <c>null</c> when the subscription could not be created.</returns>
    public static IDisposable? SubscribeRouteChanges(Action onChange)
    {
        try
        {
            // The subscription owns the delegate passed to native code, so the callback stays
            // reachable for as long as the subscription object is alive.
            var subscription = new RouteChangeSubscription(onChange);
            // No initial notification is requested, so onChange fires only on later route-table
            // changes and never once at registration.
            var result = NotifyRouteChange2(AfInet, subscription.Callback, IntPtr.Zero, false, out var notificationHandle);
            if (result != 0)
            {
                EventLogger.Error($"Failed to subscribe to route changes (error {result})");
                return null;
            }

            // The handle is stored only after registration succeeds; SetHandle cancels it at once
            // if Dispose has already run by then.
            subscription.SetHandle(notificationHandle);
            return subscription;
        }
        catch (Exception ex)
        {
            EventLogger.Error("Failed to subscribe to route changes", ex);
            return null;
        }
    }

    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint dwDestAddr, out uint pdwBestIfIndex);

    [DllImport("iphlpapi.dll")]
    private static extern int NotifyRouteChange2(
        ushort family,
        RouteChangeCallback callback,
        IntPtr callerContext,
        [MarshalAs(UnmanagedType.U1)] bool initialNotification,
        out IntPtr notificationHandle);

    [DllImport("iphlpapi.dll")]
    private static extern int CancelMibChangeNotify2(IntPtr notificationHandle);

    /// <summary>
    /// StdCall matches the calling convention of the native notification callback; a mismatched
    /// convention would corrupt the stack on each notification.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void RouteChangeCallback(IntPtr callerContext, IntPtr row, int notificationType);

    /// <summary>
    /// Exposes a route-change callback as a disposable subscription.
    /// </summary>
    private sealed class RouteChangeSubscription : IDisposable
    {
        private readonly Action onChange;
        /// <summary>
        /// Guards handle and disposed together so SetHandle and Dispose cannot both keep, or both
        /// cancel, the same native handle.
        /// </summary>
        private readonly object handleLock = new();
        private IntPtr handle;
        /// <summary>
        /// Volatile because the native callback thread reads it without taking the lock.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Initializes a new subscription for the supplied change delegate.
        /// </summary>
        /// <param name="onChange">Delegate invoked when the route table changes.</param>
        public RouteChangeSubscription(Action onChange)
        {
            this.onChange = onChange;
            // Held in a property so the same delegate instance that was marshalled stays
            // referenced; a temporary delegate could be collected while native code still calls
            // it.
            Callback = OnRouteChanged;
        }

        public RouteChangeCallback Callback { get; }

        /// <summary>
        /// Stores the native notification handle and cancels it when disposal already happened.
        /// </summary>
        /// <param name="notificationHandle">Native notification handle from iphlpapi.</param>
        public void SetHandle(IntPtr notificationHandle)
        {
            bool alreadyDisposed;
            lock (handleLock)
            {
                // Handles the race where Dispose runs between NotifyRouteChange2 returning and
                // this call.
                alreadyDisposed = disposed;
                if (!alreadyDisposed)
                {
                    handle = notificationHandle;
                }
            }

            if (alreadyDisposed)
            {
                // Cancelled outside the lock so the native call never runs while the lock is held.
                Cancel(notificationHandle);
            }
        }

        public void Dispose()
        {
            IntPtr notificationHandle;
            lock (handleLock)
            {
                if (disposed)
                {
                    return;
                }

                // Set before cancelling so callbacks already in flight return early.
                disposed = true;
                notificationHandle = handle;
                handle = IntPtr.Zero;
            }

            if (notificationHandle != IntPtr.Zero)
            {
                Cancel(notificationHandle);
            }

            // Keeps the marshalled delegate alive until the native cancel has returned.
            GC.KeepAlive(Callback);
        }

        /// <summary>
        /// Receives route-change notifications from iphlpapi.
        /// </summary>
        private void OnRouteChanged(IntPtr callerContext, IntPtr row, int notificationType)
        {
            try
            {
                if (disposed)
                {
                    return;
                }

                onChange();
            }
            catch (Exception ex)
            {
                // Native code calls this method, so no exception may escape it; a failure while
                // logging is also swallowed.
                try { EventLogger.Error("Route change handler failed", ex); } catch { }
            }
        }

        private static void Cancel(IntPtr notificationHandle)
        {
            try
            {
                var result = CancelMibChangeNotify2(notificationHandle);
                if (result != 0)
                {
                    EventLogger.Error($"Failed to cancel route change notifications (error {result})");
                }
            }
            catch (Exception ex)
            {
                EventLogger.Error("Failed to cancel route change notifications", ex);
            }
        }
    }
}
