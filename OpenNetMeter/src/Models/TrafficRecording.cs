using System.Globalization;

namespace OpenNetMeter.Models;

/// <summary>
/// Accumulates one temporary traffic-recording session.
/// </summary>
internal sealed class TrafficRecording
{
    /// <summary>
    /// Process names are matched case-insensitively, so the same name in different casing adds to
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, ProcessTotals> processes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> adapters = new();
    private readonly HashSet<string> adapterSet = new(StringComparer.Ordinal);

    /// <summary>
    /// Initializes a recording that starts at the supplied time.
    /// </summary>
    public TrafficRecording(DateTime startedAt)
    {
        StartedAt = startedAt;
    }

    public DateTime StartedAt { get; }
    public DateTime? StoppedAt { get; private set; }
    public bool IsRunning => StoppedAt is null;
    public long TotalDownload { get; private set; }
    public long TotalUpload { get; private set; }
    public IReadOnlyList<string> Adapters => adapters;

    /// <summary>
    /// Records an adapter involved in this session, keeping the first occurrence.
    /// </summary>
    /// <param name="adapter">Adapter display name.</param>
    public void NoteAdapter(string adapter)
    {
        if (string.IsNullOrWhiteSpace(adapter))
        {
            return;
        }

        // Ordinal, case-sensitive: adapter names are effectively distinct.
        if (adapterSet.Add(adapter))
        {
            adapters.Add(adapter);
        }
    }

    public void Add(string process, long downloadBytes, long uploadBytes)
    {
        // After Stop, further samples are ignored so the totals stay fixed.
        if (!IsRunning)
        {
            return;
        }

        if (!processes.TryGetValue(process, out var totals))
        {
            totals = new ProcessTotals();
            processes[process] = totals;
        }

        totals.DownloadBytes += downloadBytes;
        totals.UploadBytes += uploadBytes;
        TotalDownload += downloadBytes;
        TotalUpload += uploadBytes;
    }

    public void Stop(DateTime stoppedAt)
    {
        // Only the first stop time is kept; later calls do not move the end of the session.
        StoppedAt ??= stoppedAt;
    }

    /// <summary>
    /// Gets the elapsed recording time, clamped for clock changes.
    /// </summary>
    /// <param name="now">Current time used by running recordings.</param>
    /// <returns>The non-negative recording duration.</returns>
    public TimeSpan GetDuration(DateTime now)
    {
        var elapsed = (StoppedAt ?? now) - StartedAt;
        // A clock set backwards can put now before StartedAt; the result is clamped to zero.
        return elapsed >= TimeSpan.Zero ? elapsed : TimeSpan.Zero;
    }

    /// <summary>
    /// Gets recorded process usage sorted from highest total usage to lowest.
    /// </summary>
    public IReadOnlyList<RecordingProcessUsage> GetProcesses()
    {
        // Ties on total usage are ordered by name, so equal totals always list in the same order.
        return processes
            .Select(kv => new RecordingProcessUsage(kv.Key, kv.Value.DownloadBytes, kv.Value.UploadBytes))
            .OrderByDescending(p => p.DownloadBytes + p.UploadBytes)
            .ThenBy(p => p.Process, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Formats elapsed time for recording banners.
    /// </summary>
    /// <param name="elapsed">Elapsed recording time.</param>
    /// <returns>MM:SS, or H:MM:SS once an hour has elapsed.</returns>
    public static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero)
        {
            return "00:00";
        }

        // Fractional seconds are truncated. For example, 3725.9 s gives 1:02:05, and 125 s gives
        // 02:05.
        var total = (long)elapsed.TotalSeconds;
        var hours = total / 3600;
        var minutes = total % 3600 / 60;
        var seconds = total % 60;
        return hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{minutes:00}:{seconds:00}");
    }

    /// <summary>
    /// Holds mutable totals for one process in the session.
    /// </summary>
    private sealed class ProcessTotals
    {
        public long DownloadBytes;
        public long UploadBytes;
    }
}

/// <summary>
/// Process traffic captured by a finished recording.
/// </summary>
/// <param name="Process">Process name.</param>
/// <param name="DownloadBytes">Bytes received while recording.</param>
/// <param name="UploadBytes">Bytes sent while recording.</param>
internal sealed record RecordingProcessUsage(string Process, long DownloadBytes, long UploadBytes);
