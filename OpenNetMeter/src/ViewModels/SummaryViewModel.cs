/*
 * Tracks per-process traffic for the current adapter in four tallies. Session holds bytes since
 * the adapter was applied, unsaved holds bytes not yet written, and storedToday and storedWeek
 * hold what was read back from the database. AddTraffic only adds to the tallies and counters.
 * Tick turns the counters into speeds, totals, chart samples and, while the tab is shown, rows and
 * bars. SaveUsage writes unsaved and reloads the stored tallies. A UsageSinceTracker supplies the
 * widget's usage-from totals. It is rebased when the adapter name, the day or the chosen start day
 * changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using OpenNetMeter.Models;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Properties;
using OpenNetMeter.Services;
using OpenNetMeter.Utilities;
using OpenNetMeter.ViewModels.MainWindowTabs;
using OpenNetMeter.Views.Controls.Charting;

namespace OpenNetMeter.ViewModels;

/// <summary>
/// The Summary tab, the speeds and chart above the tabs, and the totals the mini widget shows.
/// Traffic batches arrive off the UI thread and are posted through the dispatcher; a one-second
/// tick turns them into texts, and unsaved bytes go to the database every minute.
/// </summary>
public sealed class SummaryViewModel : ViewModelBase
{
    /// <summary>
    /// One sample is added per active tick, so at the one-second tick the chart holds about the
    /// last minute.
    /// </summary>
    internal const int MaxSpeedSamples = 60;
    /// <summary>Height of the bar row built by the Summary view's bar template.</summary>
    internal const double BarRowHeight = 34;
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SaveInterval = TimeSpan.FromMinutes(1);

    private readonly INetworkCaptureService capture;
    private readonly AppSettings settings;
    private readonly string dbPath;
    private readonly IUiDispatcher dispatcher;
    private readonly IProcessIconService processIconService;
    private readonly IExternalLinkService externalLinkService;
    private readonly IFileSaveDialogService fileSaveDialogService;
    private readonly IFileRevealService fileRevealService;
    private readonly UsageSinceTracker tracker;
    /// <summary>
    /// These tallies are keyed by process name, ignoring case. Session holds bytes since the last
    /// adapter change, unsaved holds bytes since the last successful save, and storedToday holds
    /// today's database rows per process.
    /// </summary>
    private readonly Dictionary<string, (long Received, long Sent)> session = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (long Received, long Sent)> unsaved = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (long Received, long Sent)> storedToday = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by UsageDatabase.ToDateInt of a day, each entry sums all processes on that day.
    /// </summary>
    private readonly Dictionary<int, (long Received, long Sent)> storedWeek = new();
    /// <summary>
    /// Rows are kept by name so refreshes update them in place. The map is cleared together with
    /// session when the adapter changes.
    /// </summary>
    private readonly Dictionary<string, SummaryUsageRowViewModel> rowsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer tickTimer;
    private readonly DispatcherTimer saveTimer;
    /// <summary>
    /// The session values count bytes since the adapter was applied. The tick values count bytes
    /// since the last tick and are reset each tick, so at a one-second tick they read as bytes per
    /// second.
    /// </summary>
    private long sessionDownload, sessionUpload, tickDownload, tickUpload;
    private bool uiActive, speedActive;
    /// <summary>
    /// This is the day that unsaved bytes belong to. Tick saves them and moves it forward when the
    /// date rolls over.
    /// </summary>
    private DateTime day = DateTime.Today;
    private TrafficRecording? recording;

    private string adapterName = string.Empty;
    private string pinnedAdapterWarning = string.Empty;
    private string downloadSpeedText = string.Empty;
    private string uploadSpeedText = string.Empty;
    private string currentSessionDownloadText = string.Empty;
    private string currentSessionUploadText = string.Empty;
    private string widgetUsageDownloadText = string.Empty;
    private string widgetUsageUploadText = string.Empty;
    private bool isRecording;
    private string recordingElapsedText = string.Empty;

    internal SummaryViewModel(
        INetworkCaptureService capture,
        AppSettings settings,
        string dbPath,
        IUiDispatcher dispatcher,
        IProcessIconService processIconService,
        IExternalLinkService externalLinkService,
        IFileSaveDialogService fileSaveDialogService,
        IFileRevealService fileRevealService)
    {
        this.capture = capture;
        this.settings = settings;
        this.dbPath = dbPath;
        this.dispatcher = dispatcher;
        this.processIconService = processIconService;
        this.externalLinkService = externalLinkService;
        this.fileSaveDialogService = fileSaveDialogService;
        this.fileRevealService = fileRevealService;
        // The tracker gets a reader of stored totals for an adapter between two days, bound to
        // this database path.
        tracker = new UsageSinceTracker((adapter, from, to) => UsageSinceTracker.ReadDbTotals(dbPath, adapter, from, to));
        RecordCommand = new RelayCommand(ToggleRecording);

        // Capture events arrive off the UI thread. Their work is handed to dispatcher.Post, so the
        // tallies and bound collections change on the dispatcher, like the timer callbacks.
        capture.NetworkChanged += (_, e) => dispatcher.Post(() => ApplyAdapter(e));
        capture.TrafficBatchObserved += (_, e) => dispatcher.Post(() => AddTraffic(e.Traffic));
        // The current snapshot is applied directly because no change event has fired yet. This
        // sets the adapter name, loads the stored tallies and bases the tracker.
        ApplyAdapter(capture.CurrentSnapshot);
        DownloadSpeedText = FormatSpeed(0);
        UploadSpeedText = FormatSpeed(0);

        tickTimer = new DispatcherTimer(TickInterval, DispatcherPriority.Background, (_, _) => Tick());
        saveTimer = new DispatcherTimer(SaveInterval, DispatcherPriority.Background, (_, _) => SaveUsage());
    }

    /// <summary>Raised after each tick has refreshed the texts.</summary>
    public event EventHandler? Flushed;

    /// <summary>Raised when the widget's usage-from day changes.</summary>
    public event EventHandler? WidgetStateChanged;

    public event EventHandler<RecordingResultsViewModel>? RecordingFinished;

    public string AdapterName { get => adapterName; private set => SetField(ref adapterName, value); }
    public string PinnedAdapterWarning { get => pinnedAdapterWarning; private set => SetField(ref pinnedAdapterWarning, value); }
    public string DownloadSpeedText { get => downloadSpeedText; private set => SetField(ref downloadSpeedText, value); }
    public string UploadSpeedText { get => uploadSpeedText; private set => SetField(ref uploadSpeedText, value); }
    public string CurrentSessionDownloadText { get => currentSessionDownloadText; private set => SetField(ref currentSessionDownloadText, value); }
    public string CurrentSessionUploadText { get => currentSessionUploadText; private set => SetField(ref currentSessionUploadText, value); }
    public string WidgetUsageDownloadText { get => widgetUsageDownloadText; private set => SetField(ref widgetUsageDownloadText, value); }
    public string WidgetUsageUploadText { get => widgetUsageUploadText; private set => SetField(ref widgetUsageUploadText, value); }
    public bool IsRecording { get => isRecording; private set => SetField(ref isRecording, value); }
    public string RecordingElapsedText { get => recordingElapsedText; private set => SetField(ref recordingElapsedText, value); }

    public ObservableCollection<SummaryUsageRowViewModel> UsageRows { get; } = [];
    public ObservableCollection<WeeklyTrendBarViewModel> TrendBars { get; } = [];
    public ObservableCollection<SpeedSample> SpeedSamples { get; } = [];
    public ICommand RecordCommand { get; }

    /// <summary>The day the widget's usage-from totals start at.</summary>
    public DateTime WidgetUsageFromDate
        => MiniWidgetUsageFrom.Resolve(settings.MiniWidgetUsageFrom, DateTime.Today, settings.HistoryRetentionDays);

    /// <summary>
    /// The date is clamped to today and the retention window before it is stored. Then the tracker
    /// is rebased, the totals recomputed and WidgetStateChanged raised, so listeners read updated
    /// texts.
    /// </summary>
    public void SetWidgetUsageFrom(DateTime date)
    {
        var today = DateTime.Today;
        settings.MiniWidgetUsageFrom = MiniWidgetUsageFrom.ToStored(
            MiniWidgetUsageFrom.Clamp(date, today, settings.HistoryRetentionDays), today);
        settings.Save();
        RebaseTracker();
        UpdateTotals();
        WidgetStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Rows and weekly bars refresh only while the Summary tab is on screen.</summary>
    public void SetUiActive(bool active)
    {
        // Lists refresh at once only on an off-to-on switch, so a tab that reappears shows current
        // rows without waiting for a tick. Repeated true calls add no refresh.
        var turnedOn = active && !uiActive;
        uiActive = active;
        if (turnedOn)
            RefreshLists();
    }

    /// <summary>Chart samples are added only while the main window is active.</summary>
    public void SetSpeedActive(bool active) => speedActive = active;

    internal void RefreshPinnedAdapterWarning()
        => PinnedAdapterWarning = PinnedAdapterStatus.GetWarningText(
            settings.PinnedAdapterId, settings.PinnedAdapterName, !string.IsNullOrEmpty(capture.CurrentSnapshot.AdapterId));

    /// <summary>
    /// Adds the unsaved bytes to the day's rows of the current adapter.
    /// </summary>
    internal void SaveUsage()
    {
        // With nothing pending, there is no write and no reload.
        if (unsaved.Count == 0)
            return;

        try
        {
            // Without an adapter name, unsaved is cleared without a write. On an exception,
            // unsaved is kept for the next save and the error is logged. Clearing and reloading go
            // together, so the written bytes move from the pending side to the stored side.
            if (AdapterName.Length > 0)
                UsageDatabase.AddUsage(dbPath, day, AdapterName, unsaved.Select(kv => new ProcessTraffic(kv.Key, kv.Value.Received, kv.Value.Sent)).ToList());
            unsaved.Clear();
            LoadStored();
        }
        catch (Exception ex)
        {
            EventLogger.Error("Failed to save usage to the database", ex);
        }
    }

    internal void Tick()
    {
        // At a date change, pending bytes are first saved under the old day. Then day moves, the
        // stored tallies are reread for the new week and the tracker is rebased.
        if (DateTime.Today != day)
        {
            SaveUsage();
            day = DateTime.Today;
            LoadStored();
            RebaseTracker();
        }

        DownloadSpeedText = FormatSpeed(tickDownload);
        UploadSpeedText = FormatSpeed(tickUpload);
        // Speed texts update every tick, but samples are kept only while active, so ticks spent
        // inactive leave no samples in the chart.
        if (speedActive)
        {
            SpeedSamples.Add(new SpeedSample(tickDownload, tickUpload));
            while (SpeedSamples.Count > MaxSpeedSamples)
                SpeedSamples.RemoveAt(0);
        }

        // The reset makes each tick's counters cover one interval. A batch posted after this point
        // counts toward the next tick.
        tickDownload = tickUpload = 0;
        UpdateTotals();
        if (uiActive)
            RefreshLists();
        if (recording is not null)
            RecordingElapsedText = TrafficRecording.FormatElapsed(recording.GetDuration(DateTime.Now));
        // Flushed is raised last, after texts and totals, so listeners read this tick's values.
        Flushed?.Invoke(this, EventArgs.Empty);
    }

    private void AddTraffic(IReadOnlyList<ProcessTraffic> traffic)
    {
        foreach (var t in traffic)
        {
            // Each entry goes into both session and unsaved. SaveUsage empties only unsaved and an
            // adapter change empties session, so after the first save the two differ.
            Accumulate(session, t.Name, t.Received, t.Sent);
            Accumulate(unsaved, t.Name, t.Received, t.Sent);
            sessionDownload += t.Received;
            sessionUpload += t.Sent;
            tickDownload += t.Received;
            tickUpload += t.Sent;
            recording?.Add(t.Name, t.Received, t.Sent);
        }
    }

    /// <summary>
    /// A new adapter: the old one's unsaved bytes are saved, the session restarts and the
    /// widget's totals are rebased (kept going when only the id changed).
    /// </summary>
    private void ApplyAdapter(NetworkSnapshotChangedEventArgs snapshot)
    {
        // Saving first writes the pending bytes under the old adapter name, before AdapterName
        // changes.
        SaveUsage();
        var sameName = snapshot.AdapterName == AdapterName;
        AdapterName = snapshot.AdapterName;
        session.Clear();
        rowsByName.Clear();
        UsageRows.Clear();
        sessionDownload = sessionUpload = 0;
        // With the same name, the tracker keeps its count through FreezeSession. A new name
        // rebases it. After a successful save has emptied unsaved and the session was zeroed
        // above, the base RebaseTracker passes is 0 - 0 = 0.
        if (sameName)
            tracker.FreezeSession();
        else
            RebaseTracker();

        recording?.NoteAdapter(AdapterName);
        RefreshPinnedAdapterWarning();
        LoadStored();
        UpdateTotals();
        if (uiActive)
            RefreshLists();
    }

    /// <summary>
    /// The base is the session's bytes already in the database: session totals minus what is still
    /// unsaved. For example, 500 bytes received this session with 200 still unsaved gives 300.
    /// </summary>
    private void RebaseTracker()
        => tracker.Rebase(AdapterName, WidgetUsageFromDate,
            sessionDownload - unsaved.Values.Sum(v => v.Received),
            sessionUpload - unsaved.Values.Sum(v => v.Sent));

    private void UpdateTotals()
    {
        CurrentSessionDownloadText = ByteSizeFormatter.FormatBytes(sessionDownload);
        CurrentSessionUploadText = ByteSizeFormatter.FormatBytes(sessionUpload);
        // Advance gets the running session totals each time, and the widget texts read the
        // tracker's values after it.
        tracker.Advance(sessionDownload, sessionUpload);
        WidgetUsageDownloadText = ByteSizeFormatter.FormatBytes(tracker.Download);
        WidgetUsageUploadText = ByteSizeFormatter.FormatBytes(tracker.Upload);
    }

    /// <summary>
    /// Reads this week's stored days and today's stored rows per process for the current adapter.
    /// </summary>
    private void LoadStored()
    {
        storedToday.Clear();
        storedWeek.Clear();
        // With no adapter name, both stored tallies stay empty.
        if (AdapterName.Length == 0)
            return;

        try
        {
            var today = DateOnly.FromDateTime(day);
            // The range runs from six days before day up to day, matching the seven bars. On a
            // read error the tallies keep whatever was added before it, and the error is logged.
            foreach (var row in UsageExporter.ReadRows(dbPath, AdapterName, day.AddDays(-6), day))
            {
                // Rows for every process on a date add into one storedWeek entry. Only rows dated
                // today also go into storedToday by process.
                Accumulate(storedWeek, UsageDatabase.ToDateInt(row.Date.ToDateTime(TimeOnly.MinValue)), row.DownloadBytes, row.UploadBytes);
                if (row.Date == today)
                    Accumulate(storedToday, row.Process, row.DownloadBytes, row.UploadBytes);
            }
        }
        catch (Exception ex)
        {
            EventLogger.Error("Failed to read stored usage", ex);
        }
    }

    private void RefreshLists()
    {
        // The busiest process comes first by total bytes, and ties are ordered by name ignoring
        // case, so the order stays put while totals are equal.
        var ordered = session
            .OrderByDescending(kv => kv.Value.Received + kv.Value.Sent)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var (name, totals) in ordered)
        {
            // A new row starts with any cached icon and asks the loader for the real one, with the
            // update posted through the dispatcher.
            if (!rowsByName.TryGetValue(name, out var row))
            {
                row = new SummaryUsageRowViewModel(name, externalLinkService) { Icon = processIconService.GetCachedIcon(name) as IImage };
                ProcessIconLoader.Attach(processIconService, name, icon => row.Icon = icon, dispatcher.Post);
                rowsByName[name] = row;
            }

            // A missing key yields a (0, 0) tuple, so a process with nothing stored or pending
            // adds zero. For example, 1,000 stored and 250 unsaved bytes show as 1,250 for today.
            storedToday.TryGetValue(name, out var stored);
            unsaved.TryGetValue(name, out var pending);
            row.Update(totals.Received, totals.Sent, stored.Received + pending.Received, stored.Sent + pending.Sent);
        }

        // The collection is rebuilt only when the name order changes. A tick that changes only
        // numbers updates the existing rows in place.
        if (!UsageRows.Select(r => r.Name).SequenceEqual(ordered.Select(kv => kv.Key)))
        {
            UsageRows.Clear();
            foreach (var (name, _) in ordered)
                UsageRows.Add(rowsByName[name]);
        }

        // A copy of storedWeek gets today's unsaved bytes added, so today's bar includes unwritten
        // traffic while storedWeek itself stays as read.
        var daily = new Dictionary<int, (long Received, long Sent)>(storedWeek);
        Accumulate(daily, UsageDatabase.ToDateInt(day), unsaved.Values.Sum(v => v.Received), unsaved.Values.Sum(v => v.Sent));
        var bars = BuildTrendBars(new WeeklyTrendData(day, daily));
        // Records compare by value, so the bars are replaced only when a label, tooltip, height or
        // flag differs.
        if (!TrendBars.SequenceEqual(bars))
        {
            TrendBars.Clear();
            foreach (var bar in bars)
                TrendBars.Add(bar);
        }
    }

    /// <summary>
    /// Seven bars, oldest first, scaled to the busiest day; today's label is marked.
    /// </summary>
    private static List<WeeklyTrendBarViewModel> BuildTrendBars(WeeklyTrendData data)
    {
        // Offsets -6 through 0 give the six previous days and then today, oldest first. A day with
        // no entry counts as zero.
        var days = Enumerable.Range(-6, 7)
            .Select(offset => data.Today.Date.AddDays(offset))
            .Select(date => (Date: date, Totals: data.DailyTotals.GetValueOrDefault(UsageDatabase.ToDateInt(date))))
            .ToList();
        // The floor of 1 keeps the divisor above zero when the whole week is empty, which makes
        // every bar 0 high.
        var max = Math.Max(1, days.Max(d => d.Totals.Received + d.Totals.Sent));
        return days.Select(d =>
        {
            var total = d.Totals.Received + d.Totals.Sent;
            // Say the busiest day has 2,000 bytes. A day with 500 received and 500 sent gets 34 *
            // 1000 / 2000 = 17 pixels, split into 8.5 download and 8.5 upload. The busiest day
            // fills all 34.
            var barHeight = BarRowHeight * total / max;
            var downloadHeight = total == 0 ? 0 : barHeight * d.Totals.Received / total;
            var isToday = d.Date == data.Today.Date;
            return new WeeklyTrendBarViewModel(
                isToday ? "Today" : d.Date.ToString("ddd", CultureInfo.CurrentCulture),
                $"{DisplayDateFormat.Date(d.Date)}: ↓ {ByteSizeFormatter.FormatBytes(d.Totals.Received)} ↑ {ByteSizeFormatter.FormatBytes(d.Totals.Sent)}",
                barHeight,
                downloadHeight,
                barHeight - downloadHeight,
                isToday);
        }).ToList();
    }

    /// <summary>
    /// The first call starts a recording stamped now and notes the current adapter. The next call
    /// stops it and raises RecordingFinished.
    /// </summary>
    private void ToggleRecording()
    {
        if (recording is null)
        {
            recording = new TrafficRecording(DateTime.Now);
            recording.NoteAdapter(AdapterName);
            RecordingElapsedText = TrafficRecording.FormatElapsed(TimeSpan.Zero);
            IsRecording = true;
            return;
        }

        // The field is cleared before Stop and the event, so a toggle during a RecordingFinished
        // handler starts a new recording rather than stopping this one.
        var finished = recording;
        recording = null;
        finished.Stop(DateTime.Now);
        IsRecording = false;
        RecordingFinished?.Invoke(this, new RecordingResultsViewModel(
            finished, processIconService, externalLinkService, fileSaveDialogService, fileRevealService));
    }

    /// <summary>
    /// Bytes per second in the unit the settings pick; Auto picks the unit per value.
    /// </summary>
    private string FormatSpeed(long bytesPerSecond)
    {
        // Mega with 1,572,864 bytes per second gives 1572864 / 1048576 = 1.5, shown as "1.5 MB/s".
        // Any magnitude not listed takes the default arm, and its zero divisor selects FormatBytes
        // instead.
        var (divisor, unit) = settings.SpeedMagnitude switch
        {
            SpeedMagnitude.Kilo => (1024d, "KB"),
            SpeedMagnitude.Mega => (1024d * 1024, "MB"),
            SpeedMagnitude.Giga => (1024d * 1024 * 1024, "GB"),
            _ => (0d, string.Empty)
        };
        return divisor == 0
            ? ByteSizeFormatter.FormatBytes(bytesPerSecond) + "/s"
            : $"{bytesPerSecond / divisor:0.##} {unit}/s";
    }

    private static void Accumulate<TKey>(Dictionary<TKey, (long Received, long Sent)> totals, TKey key, long received, long sent)
        where TKey : notnull
    {
        // A missing key yields (0, 0), so the first call for a key stores the given values as they
        // are.
        totals.TryGetValue(key, out var current);
        totals[key] = (current.Received + received, current.Sent + sent);
    }
}
