/*
 * Counts bytes per process on one chosen adapter. The adapter is the pinned id if set; otherwise
 * it is the Windows best-route interface, or on other platforms the first up adapter with a
 * gateway. Packets from the capture thread enter OnPacket, which keeps those whose source or
 * destination is one of the adapter's unicast addresses and adds them to a pending dictionary
 * under a lock. A one-second timer swaps that dictionary for a new one and raises
 * TrafficBatchObserved with the totals. Route or address changes re-run selection through a
 * LatestWinsRunner, and NetworkChanged is raised only when the adapter's display name or id
 * differs.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Xml;
using System.Xml.Linq;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.Models;

/// <summary>
/// Live capture: picks the adapter to count, runs the kernel capture session on a background
/// thread and hands on, once a second, the bytes per process seen on that adapter's addresses.
/// </summary>
internal sealed class NetworkProcess : INetworkCaptureService
{
    private static readonly TimeSpan BatchInterval = TimeSpan.FromSeconds(1);

    private readonly Func<PacketHandler, IKernelCaptureSession> createSession;
    private readonly Func<string> pinnedAdapterId;
    private readonly object selectionLock = new();
    private readonly object pendingLock = new();
    private readonly WlanSsidLookup? ssidLookup;
    /// <summary>
    /// Keyed case-insensitively, so "Curl" and "curl" add to one entry; RaiseBatch replaces it
    /// rather than clearing it, so the dictionary it hands on is never written again.
    /// </summary>
    private Dictionary<string, (long Received, long Sent)> pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Always replaced whole, never changed in place, so the capture thread takes one reference and
    /// sees a complete set.
    /// </summary>
    private volatile HashSet<IPAddress> adapterAddresses = [];
    private IKernelCaptureSession? session;
    private Timer? batchTimer;
    private IDisposable? routeSubscription;
    private LatestWinsRunner? routeRunner;

    public NetworkProcess(Func<PacketHandler, IKernelCaptureSession> createSession, Func<string> pinnedAdapterId)
    {
        this.createSession = createSession;
        this.pinnedAdapterId = pinnedAdapterId;
        if (OperatingSystem.IsWindows())
            ssidLookup = new WlanSsidLookup(WlanSsidLookup.ReadFromEventLog);
    }

    public event EventHandler<NetworkSnapshotChangedEventArgs>? NetworkChanged;
    public event EventHandler<NetworkTrafficBatchEventArgs>? TrafficBatchObserved;

    /// <summary>
    /// An empty name and id mean no adapter, so a first selection that finds none raises no event.
    /// </summary>
    public NetworkSnapshotChangedEventArgs CurrentSnapshot { get; private set; } = new(string.Empty, string.Empty);

    public void Start()
    {
        // A second Start while a session exists does nothing; Stop clears the field, so Start can
        // run again.
        if (session is not null)
            return;

        StartupTiming.LogCaptureBegun();
        // Selection runs synchronously before capture begins, so adapterAddresses is filled before
        // the first packet; with the empty initial set every early packet would be dropped.
        RefreshAdapterSelection();

        routeRunner = new LatestWinsRunner(RefreshAdapterSelection);
        if (OperatingSystem.IsWindows())
        {
            routeSubscription = NetworkRoute.SubscribeRouteChanges(routeRunner.Request);
        }
        else
        {
            NetworkChange.NetworkAddressChanged += OnAddressChanged;
        }

        session = createSession(OnPacket);
        // Copied to a local so the thread keeps its own session even after Stop sets the field to
        // null.
        var captureSession = session;
        new Thread(() =>
        {
            StartupTiming.LogCaptureStarted();
            try
            {
                captureSession.Process();
            }
            catch (Exception ex)
            {
                // A failing session is only logged and its thread ends; the timer keeps running
                // but raises nothing, because pending stays empty.
                EventLogger.Error("Network capture stopped", ex);
            }
        })
        { IsBackground = true, Name = "Network capture" }.Start();

        // The first tick comes one second after Start, then one each second.
        batchTimer = new Timer(_ => RaiseBatch(), null, BatchInterval, BatchInterval);
    }

    public void Stop()
    {
        // Removing a handler that was never added does nothing, so Stop need not know which
        // platform path Start took.
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        routeSubscription?.Dispose();
        routeSubscription = null;
        batchTimer?.Dispose();
        batchTimer = null;
        session?.Dispose();
        session = null;
    }

    public void Dispose() => Stop();

    public IReadOnlyList<NetworkAdapterOption> GetAvailableAdapters()
        => UpInterfaces().Select(n => new NetworkAdapterOption(n.Id, n.Name)).ToList();

    /// <summary>
    /// Picks the adapter again and raises NetworkChanged when its name or id changed.
    /// </summary>
    public void RefreshAdapterSelection()
    {
        NetworkSnapshotChangedEventArgs? changed = null;
        // Serializes refreshes from the runner and from direct callers; NetworkChanged is raised
        // after the lock is released, so its handlers run without holding it.
        lock (selectionLock)
        {
            var adapter = SelectAdapter();
            // With no adapter the set is empty and OnPacket drops every packet.
            adapterAddresses = adapter?.GetIPProperties().UnicastAddresses.Select(a => a.Address).ToHashSet() ?? [];
            var snapshot = new NetworkSnapshotChangedEventArgs(adapter is null ? string.Empty : GetDisplayName(adapter), adapter?.Id ?? string.Empty);
            // Name and id are compared separately: a new SSID on the same Wi-Fi adapter changes
            // the name and raises the event with an unchanged id.
            if (snapshot.AdapterName != CurrentSnapshot.AdapterName || snapshot.AdapterId != CurrentSnapshot.AdapterId)
            {
                CurrentSnapshot = snapshot;
                changed = snapshot;
            }
        }

        if (changed is not null)
            NetworkChanged?.Invoke(this, changed);
    }

    /// <summary>
    /// Reads the interface GUID and SSID of a WLAN-AutoConfig event's XML.
    /// </summary>
    public static bool TryReadWlanConnection(string eventXml, out Guid interfaceGuid, out string ssid)
    {
        interfaceGuid = Guid.Empty;
        ssid = string.Empty;
        XDocument document;
        try
        {
            document = XDocument.Parse(eventXml);
        }
        catch (XmlException)
        {
            return false;
        }

        // Finds the first Data element whose Name attribute matches, comparing local names so the
        // event's XML namespace does not matter, and trims its text.
        string? Field(string name) => document.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Data" && (string?)e.Attribute("Name") == name)?.Value.Trim();

        // Fails when the GUID is missing or unparseable or when SSID is missing or empty after
        // trimming; "not-a-guid" fails even with SSID "Cafe".
        if (!Guid.TryParse(Field("InterfaceGuid"), out interfaceGuid) || Field("SSID") is not { Length: > 0 } name)
            return false;

        ssid = name;
        return true;
    }

    private void OnAddressChanged(object? sender, EventArgs e) => routeRunner?.Request();

    private void OnPacket(IPAddress src, IPAddress dest, int size, string processName, bool isRecv)
    {
        var addresses = adapterAddresses;
        // Counted when either end is local, so sends and receives both pass; a packet between two
        // other hosts is ignored.
        if (!addresses.Contains(src) && !addresses.Contains(dest))
            return;

        lock (pendingLock)
        {
            // A process not yet seen gets zero totals, so the first packet starts from zero:
            // receive 100 then send 40 for curl gives (100, 40).
            pending.TryGetValue(processName, out var totals);
            pending[processName] = isRecv ? (totals.Received + size, totals.Sent) : (totals.Received, totals.Sent + size);
        }
    }

    private void RaiseBatch()
    {
        Dictionary<string, (long Received, long Sent)> batch;
        lock (pendingLock)
        {
            // A quiet second raises no event and keeps the same dictionary.
            if (pending.Count == 0)
                return;

            batch = pending;
            pending = new Dictionary<string, (long Received, long Sent)>(StringComparer.OrdinalIgnoreCase);
        }

        // Runs on the timer's thread-pool thread outside the lock, so OnPacket keeps filling the
        // new dictionary while handlers run.
        TrafficBatchObserved?.Invoke(this, new NetworkTrafficBatchEventArgs(
            batch.Select(kv => new ProcessTraffic(kv.Key, kv.Value.Received, kv.Value.Sent)).ToList()));
    }

    private NetworkInterface? SelectAdapter()
    {
        var up = UpInterfaces();
        var pinned = pinnedAdapterId();
        // A pinned adapter that is not up gives null and thus no adapter; there is no fallback to
        // automatic selection.
        if (!string.IsNullOrEmpty(pinned))
            return up.FirstOrDefault(n => n.Id == pinned);

        if (OperatingSystem.IsWindows())
        {
            var index = NetworkRoute.GetBestInterfaceIndex();
            // Matches the best route's interface index against each IPv4 interface index; no index
            // or no match gives no adapter.
            return index is null ? null : up.FirstOrDefault(n => n.Supports(NetworkInterfaceComponent.IPv4) && n.GetIPProperties().GetIPv4Properties()?.Index == index);
        }

        // The first up adapter with any gateway, in the order the system lists them.
        return up.FirstOrDefault(n => n.GetIPProperties().GatewayAddresses.Count > 0);
    }

    private string GetDisplayName(NetworkInterface adapter)
    {
        if (OperatingSystem.IsWindows() && ssidLookup is not null)
        {
            var addresses = adapter.GetIPProperties().UnicastAddresses.Select(a => a.Address).ToList();
            // The key uses the first IPv4 and the first IPv6 address bytes; either is null when
            // the adapter has no address of that family.
            var key = WlanSsidLookup.AddressKey(
                addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.GetAddressBytes(),
                addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)?.GetAddressBytes());
            // The SSID is used only when it is found and non-empty; otherwise the adapter name is
            // used.
            if (ssidLookup.GetSsid(adapter.Id, key) is { Length: > 0 } ssid)
                return ssid;
        }

        return adapter.Name;
    }

    private static List<NetworkInterface> UpInterfaces()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();
        }
        catch (NetworkInformationException ex)
        {
            // A listing failure is logged and yields an empty list, so selection finds no adapter
            // and GetAvailableAdapters is empty.
            EventLogger.Error("Failed to list network interfaces", ex);
            return [];
        }
    }
}
