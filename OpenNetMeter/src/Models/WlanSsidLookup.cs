using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.Models;

/// <summary>
/// Resolves the SSID each WLAN interface is currently associated with.
/// Every WLAN AutoConfig event (connect, disconnect, reauth, roam) carries the
/// SSID plus the connection GUID, which lines up with the trailing 32 hex
/// characters of the interface adapter id Windows gives GetIfEntry2.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WlanSsidLookup
{
    /// <summary>
    /// Caps how many events one lookup reads, so an adapter that never appears in the log cannot
    /// force a scan of the whole log.
    /// </summary>
    internal const int MaxEventsToScan = 50;
    /// <summary>
    /// Small batches, because the scan usually stops after the first few newest events.
    /// </summary>
    private const int EventBatchSize = 4;

    private readonly Func<IReadOnlySet<Guid>, IReadOnlyDictionary<Guid, string>> readSsids;

    // Cached per interface keyed by its current address, so each adapter's SSID
    // is read once per connection and never refreshed while it stays the same.
    private readonly Dictionary<Guid, CachedSsid> cache = new();
    private readonly object sync = new();

    public WlanSsidLookup(Func<IReadOnlySet<Guid>, IReadOnlyDictionary<Guid, string>> readSsids)
    {
        this.readSsids = readSsids;
    }

    /// <summary>
    /// Returns the connected SSID for one adapter, or <c>null</c> when it has no
    /// cached reading and none can be read. Used for the display-name fallback,
    /// where there is no sampling loop to retain the cache.
    /// </summary>
    public string? GetSsid(string adapterId, string addressKey)
    {
        if (!Guid.TryParse(adapterId, out var guid))
        {
            return null;
        }

        lock (sync)
        {
            if (TryGetCached(guid, addressKey, out var hit))
            {
                return hit;
            }

            // Runs inside the lock, so concurrent callers cannot both read the event log for the
            // same adapter.
            var found = readSsids(new HashSet<Guid> { guid });
            return Remember(guid, addressKey, found);
        }
    }

    /// <summary>
    /// Batched SSID read for the sampling loop. <see cref="Retain"/> must run afterwards.
    /// </summary>
    /// <param name="adapters">(InterfaceAdapterId, address key) per adapter.</param>
    /// <returns>SSID keyed by adapter id; <c>null</c> when disconnected or unknown.</returns>
    public Dictionary<string, string?> GetSsids(IReadOnlyCollection<(string AdapterId, string AddressKey)> adapters)
    {
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        var misses = new List<(string AdapterId, Guid Guid, string AddressKey)>();

        lock (sync)
        {
            foreach (var (adapterId, addressKey) in adapters)
            {
                if (!Guid.TryParse(adapterId, out var guid))
                {
                    // An id that is not a GUID cannot match a WLAN connection, so it is reported
                    // as having no SSID.
                    result[adapterId] = null;
                    continue;
                }

                if (TryGetCached(guid, addressKey, out var cached))
                {
                    result[adapterId] = cached;
                    continue;
                }

                misses.Add((adapterId, guid, addressKey));
            }

            if (misses.Count == 0)
            {
                return result;
            }

            // All misses share one event-log scan instead of one scan per adapter.
            var found = readSsids(misses.Select(m => m.Guid).ToHashSet());
            foreach (var (adapterId, guid, addressKey) in misses)
            {
                result[adapterId] = Remember(guid, addressKey, found);
            }
        }

        return result;
    }

    /// <summary>
    /// Drops cached readings for adapters that are no longer up, so a reconnect
    /// always re-reads the SSID instead of trusting a stale entry.
    /// </summary>
    public void Retain(IEnumerable<string> upAdapterIds)
    {
        var up = new HashSet<Guid>();
        foreach (var adapterId in upAdapterIds)
        {
            if (Guid.TryParse(adapterId, out var guid))
            {
                up.Add(guid);
            }
        }

        lock (sync)
        {
            // The keys are copied with ToList because removing entries while enumerating the
            // dictionary would throw.
            foreach (var guid in cache.Keys.Where(g => !up.Contains(g)).ToList())
            {
                cache.Remove(guid);
            }
        }
    }

    /// <summary>Key over both address families, so an IPv4 change alone invalidates.</summary>
    public static string AddressKey(byte[]? ipv4, byte[]? ipv6)
        => (ipv4 is null && ipv6 is null) ? string.Empty : Convert.ToHexString(ipv4 ?? []) + "|" + Convert.ToHexString(ipv6 ?? []);

    private bool TryGetCached(Guid guid, string addressKey, out string? ssid)
    {
        // An empty address key, meaning no addresses, never hits the cache, so such an adapter is
        // always re-read.
        if (addressKey.Length > 0 && cache.TryGetValue(guid, out var entry) && string.Equals(entry.AddressKey, addressKey, StringComparison.Ordinal))
        {
            ssid = entry.Ssid;
            return true;
        }

        ssid = null;
        return false;
    }

    /// <summary>Caches a hit against its address; a miss stays unknown and is re-read.</summary>
    private string? Remember(Guid guid, string addressKey, IReadOnlyDictionary<Guid, string> found)
    {
        if (!found.TryGetValue(guid, out var ssid) || string.IsNullOrEmpty(ssid))
        {
            // Removes any older entry so a disconnected adapter does not keep showing its previous
            // SSID.
            cache.Remove(guid);
            return null;
        }

        // Without addresses there is nothing to validate the entry against later, so it is
        // returned but not cached.
        if (addressKey.Length > 0)
        {
            cache[guid] = new CachedSsid(addressKey, ssid);
        }

        return ssid;
    }

    /// <summary>
    /// The newest connect event per connection GUID through <paramref name="maxEvents"/>
    /// entries scanned.
    /// </summary>
    internal static Dictionary<Guid, string> PickSsids(IEnumerable<string> eventXmlNewestFirst, IReadOnlySet<Guid> wanted, int maxEvents)
    {
        var found = new Dictionary<Guid, string>();
        if (wanted.Count == 0)
        {
            return found;
        }

        var scanned = 0;
        foreach (var xml in eventXmlNewestFirst)
        {
            if (NetworkProcess.TryReadWlanConnection(xml, out var guid, out var ssid)
                && wanted.Contains(guid)
                && !found.ContainsKey(guid))
            {
                found[guid] = ssid;
                // Stops early once every wanted adapter has been resolved.
                if (found.Count == wanted.Count)
                {
                    break;
                }
            }

            // Every event counts toward the limit, including those that do not parse or are not
            // wanted.
            if (++scanned >= maxEvents)
            {
                break;
            }
        }

        return found;
    }

    internal static IReadOnlyDictionary<Guid, string> ReadFromEventLog(IReadOnlySet<Guid> wanted)
    {
        try
        {
            // The iterator opens the log reader lazily; errors from the log show up while
            // PickSsids enumerates it, inside this try block.
            return PickSsids(ReadConnectedEventsXml(), wanted, MaxEventsToScan);
        }
        catch (Exception ex)
        {
            EventLogger.Error("Failed to read connected SSID", ex);
            // A failed read returns an empty result, so every adapter reports no SSID and is not
            // cached.
            return new Dictionary<Guid, string>();
        }
    }

    private static IEnumerable<string> ReadConnectedEventsXml()
    {
        const string path = "Microsoft-Windows-WLAN-AutoConfig/Operational";
        // ReverseDirection yields the newest events first, which PickSsids relies on.
        var query = new EventLogQuery(path, PathType.LogName, "*[System[EventID=8001]]")
        {
            ReverseDirection = true
        };

        using var reader = new EventLogReader(query) { BatchSize = EventBatchSize };
        while (true)
        {
            // Each event record is disposed after its XML is taken; a null record means the log is
            // exhausted.
            using var evt = reader.ReadEvent();
            if (evt is null)
            {
                yield break;
            }

            yield return evt.ToXml();
        }
    }

    private readonly record struct CachedSsid(string AddressKey, string Ssid);
}
