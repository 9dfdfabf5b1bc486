/*
 * Drives SummaryViewModel through FakeCapture. Traffic batches are turned into speeds, session
 * totals, per-process rows and trend bars when Tick runs. SaveUsage and adapter switches write
 * into the usage database. The activity flags gate the row and sample updates, and a recording is
 * started, stopped and exported to CSV. Time moves only when a test calls Tick, and the inline
 * dispatcher makes every update visible right after the call that caused it. A last test renders
 * ConnectionChart on the headless platform and counts the drawn pixels.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Services;
using OpenNetMeter.ViewModels;
using OpenNetMeter.Views.Controls.Charting;

namespace OpenNetMeter.Tests;

public class SummaryViewModelTests
{
    /// <summary>
    /// A fresh fake capture and database path are made for every test, because xUnit builds a new
    /// instance for each test.
    /// </summary>
    private readonly FakeCapture capture = new();
    private readonly string db = Path.Combine(TestData.NewFolder(), "usage.db");

    [AvaloniaFact]
    public void Batches_give_the_speed_session_and_row_figures_and_raise_Flushed()
    {
        // 1 KB of curl download is already stored for today, so curl's total columns add the
        // stored bytes to the session bytes.
        UsageDatabase.AddUsage(db, DateTime.Today, "eth0", [new ProcessTraffic("curl", 1024, 0)]);
        var summary = TestData.NewSummary(capture, TestData.NewSettings(), db);
        var flushed = 0;
        summary.Flushed += (_, _) => flushed++;
        // Without the UI flag no rows would be built for the asserts below.
        summary.SetUiActive(true);

        // The batch has 2048 + 100 = 2148 B down and 512 + 3000 = 3512 B up. That gives 2148 /
        // 1024 ≈ "2.1 KB/s" and 3512 / 1024 ≈ "3.43 KB/s", and the session download becomes 2148
        // B, shown as "2.1 KB".
        capture.Send(new ProcessTraffic("curl", 2048, 512), new ProcessTraffic("ssh", 100, 3000));
        summary.Tick();

        Assert.Equal(1, flushed);
        Assert.Equal("2.1 KB/s", summary.DownloadSpeedText);
        Assert.Equal("3.43 KB/s", summary.UploadSpeedText);
        Assert.Equal("2.1 KB", summary.CurrentSessionDownloadText);
        Assert.Equal(["ssh", "curl"], summary.UsageRows.Select(r => r.Name));
        var curl = summary.UsageRows[1];
        // Curl's batch bytes show as 2048 → "2 KB" and "512 B". Its totals add the stored 1024 B
        // of download, 2048 + 1024 = 3072 → "3 KB", while the upload total stays 512 B.
        Assert.Equal(("2 KB", "512 B", "3 KB", "512 B"), (curl.Download, curl.Upload, curl.TotalDownload, curl.TotalUpload));
        // There are seven bars, and exactly one has the zero label; it is the last bar, which is
        // today.
        var today = Assert.Single(summary.TrendBars, b => b.IsZeroLabel);
        Assert.Same(today, summary.TrendBars[^1]);
        Assert.Equal(7, summary.TrendBars.Count);

        // A tick with no new batch drops the speed to zero, while the session total keeps the 2148
        // B.
        summary.Tick();
        Assert.Equal("0 B/s", summary.DownloadSpeedText);
        Assert.Equal("2.1 KB", summary.CurrentSessionDownloadText);
    }

    [AvaloniaFact]
    public void Usage_is_saved_and_the_widget_usage_from_totals_include_stored_days()
    {
        // Two days ago curl has 4096 B down and 1024 B up stored.
        UsageDatabase.AddUsage(db, DateTime.Today.AddDays(-2), "eth0", [new ProcessTraffic("curl", 4096, 1024)]);
        var summary = TestData.NewSummary(capture, TestData.NewSettings(), db);
        capture.Send(new ProcessTraffic("curl", 1024, 1024));

        summary.SaveUsage();
        // The second save adds nothing: today's row holds 1024/1024, not double that, so a save
        // does not write the same bytes twice.
        summary.SaveUsage();
        Assert.Equal((1024L, 1024L), UsageSinceTracker.ReadDbTotals(db, "eth0", DateTime.Today, DateTime.Today));

        // Counting from two days ago gives a download of 4096 stored + 1024 saved today + 1024
        // unsaved = 6144 → "6 KB". The upload is 1024 + 1024 + 0 = 2048 → "2 KB".
        summary.SetWidgetUsageFrom(DateTime.Today.AddDays(-2));
        capture.Send(new ProcessTraffic("curl", 1024, 0));
        summary.Tick();
        Assert.Equal("6 KB", summary.WidgetUsageDownloadText);
        Assert.Equal("2 KB", summary.WidgetUsageUploadText);
    }

    [AvaloniaFact]
    public void An_adapter_change_saves_for_the_old_adapter_and_restarts_the_session()
    {
        var summary = TestData.NewSummary(capture, TestData.NewSettings(), db);
        capture.Send(new ProcessTraffic("curl", 700, 0));

        // The 700 B arrived while on eth0. After the switch and a Tick they are stored under eth0,
        // and the session and widget counters start again at zero for wlan0.
        capture.SwitchTo("wlan0", "id-wlan0");
        summary.Tick();

        Assert.Equal((700L, 0L), UsageSinceTracker.ReadDbTotals(db, "eth0", DateTime.Today, DateTime.Today));
        Assert.Equal("wlan0", summary.AdapterName);
        Assert.Equal("0 B", summary.CurrentSessionDownloadText);
        Assert.Equal("0 B", summary.WidgetUsageDownloadText);
    }

    [AvaloniaFact]
    public void The_activity_flags_stop_and_resume_the_row_refresh_and_the_samples()
    {
        // With neither flag set, a Tick builds no rows and takes no speed samples.
        var summary = TestData.NewSummary(capture, TestData.NewSettings(), db);
        capture.Send(new ProcessTraffic("curl", 10, 10));
        summary.Tick();
        Assert.Empty(summary.UsageRows);
        Assert.Empty(summary.SpeedSamples);

        // Turning the UI flag on fills the rows at once, without waiting for a Tick.
        summary.SetUiActive(true);
        Assert.Single(summary.UsageRows);
        summary.SetSpeedActive(true);
        summary.Tick();
        Assert.Single(summary.SpeedSamples);

        // After the UI flag is turned off, the ticked ssh traffic does not reach the rows, so only
        // curl's row remains.
        summary.SetUiActive(false);
        capture.Send(new ProcessTraffic("ssh", 10, 10));
        summary.Tick();
        Assert.Single(summary.UsageRows);
    }

    [AvaloniaFact]
    public void A_recording_collects_only_what_came_between_start_and_stop()
    {
        var summary = TestData.NewSummary(capture, TestData.NewSettings(), db);
        RecordingResultsViewModel? results = null;
        summary.RecordingFinished += (_, r) => results = r;

        capture.Send(new ProcessTraffic("before", 1, 1));
        // The command toggles: the first run starts recording and the second stops it and raises
        // RecordingFinished. Only the "during" batch falls between the two.
        summary.RecordCommand.Execute(null);
        Assert.True(summary.IsRecording);
        capture.Send(new ProcessTraffic("during", 2048, 1024));
        summary.RecordCommand.Execute(null);
        capture.Send(new ProcessTraffic("after", 1, 1));

        Assert.False(summary.IsRecording);
        Assert.NotNull(results);
        Assert.Equal("eth0", results.AdaptersText);
        // The recorded batch of 2048 B down and 1024 B up reads "2 KB" and "1 KB"; the batches
        // sent before and after are left out.
        Assert.Equal(("2 KB", "1 KB"), (results.TotalDownloadText, results.TotalUploadText));
        Assert.Equal("during", Assert.Single(results.Rows).ProcessName);
    }

    [AvaloniaFact]
    public async Task A_stopped_recording_exports_a_row_per_process()
    {
        var path = Path.Combine(TestData.NewFolder(), "recording.csv");
        // The fake dialog returns the CSV path, so the export goes ahead without any UI.
        var summary = TestData.NewSummary(capture, TestData.NewSettings(), db, new FakeSaveDialog(path));
        RecordingResultsViewModel? results = null;
        summary.RecordingFinished += (_, r) => results = r;

        summary.RecordCommand.Execute(null);
        capture.Send(new ProcessTraffic("curl", 2048, 1024), new ProcessTraffic("ssh", 300, 40));
        summary.RecordCommand.Execute(null);
        results!.ExportCommand.Execute(null);

        // The export finishes asynchronously, so the test polls its status before reading the
        // file.
        await TestData.WaitUntil(() => results.ExportStatus.IsSuccess);
        var lines = File.ReadAllLines(path);
        // There are two process rows plus one other line. Each row ends with the process name and
        // its raw byte counts.
        Assert.Equal(3, lines.Length);
        Assert.Contains(lines, l => l.EndsWith(",curl,2048,1024"));
        Assert.Contains(lines, l => l.EndsWith(",ssh,300,40"));
    }

    [AvaloniaFact]
    public void The_connection_chart_renders_samples_on_the_headless_platform()
    {
        var chart = new ConnectionChart { Width = 300, Height = 100 };
        var window = new Window { Width = 300, Height = 100, Content = chart };
        window.Show();
        // With no samples, every pixel matches the top-right one, so the count is zero.
        Assert.Equal(0, CountDrawnPixels(window.CaptureRenderedFrame()!));

        // 30 samples are given, with download rising by 1000 per sample and upload fixed at 500.
        chart.Samples = Enumerable.Range(0, 30).Select(i => new SpeedSample(i * 1000, 500)).ToList();
        // Frames are paced, so the first draw may wait for a later frame.
        var drawn = 0;
        // The loop polls up to 20 frames, 40 ms apart, which is about 800 ms, and stops at the
        // first frame with any drawn pixel.
        for (var frame = 0; frame < 20 && drawn == 0; frame++)
        {
            Thread.Sleep(40);
            drawn = CountDrawnPixels(window.CaptureRenderedFrame()!);
        }

        Assert.True(drawn > 500);
    }

    /// <summary>Counts the pixels that differ from the top-right one, which the chart leaves blank.</summary>
    private static int CountDrawnPixels(Avalonia.Media.Imaging.WriteableBitmap frame)
    {
        // The lock exposes the frame's memory; each 32-bit int copied from it is one pixel.
        using var buffer = frame.Lock();
        var pixels = new int[buffer.Size.Width * buffer.Size.Height];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address, pixels, 0, pixels.Length);
        // Index Width − 1 is the last pixel of the first row, the top-right corner, which serves
        // as the background colour.
        return pixels.Count(p => p != pixels[buffer.Size.Width - 1]);
    }
}
