/*
 * Tests history filtering, per-process sums, totals, sorting, web search and export against a
 * fresh database seeded for each test instance. The seed holds four days of usage across the
 * profiles "wifi" and "eth0". Filtered() selects "wifi" from two days ago through today, so the
 * three-day-old "old" row and all "eth0" traffic must stay out of every result.
 */
using Avalonia.Headless.XUnit;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Services;
using OpenNetMeter.ViewModels;
using OpenNetMeter.Views.Controls;

namespace OpenNetMeter.Tests;

public class HistoryViewModelTests
{
    private static readonly DateTime Today = DateTime.Today;
    private readonly string db = Path.Combine(TestData.NewFolder(), "usage.db");
    private readonly FakeSaveDialog dialog = new(null);
    private readonly FakeLinks links = new();

    public HistoryViewModelTests()
    {
        // One day before the range start; its large values would show in every total if the start
        // bound leaked.
        UsageDatabase.AddUsage(db, Today.AddDays(-3), "wifi", [new ProcessTraffic("old", 9999, 9999)]);
        UsageDatabase.AddUsage(db, Today.AddDays(-2), "wifi", [new ProcessTraffic("curl", 100, 1), new ProcessTraffic("ssh", 30, 500)]);
        UsageDatabase.AddUsage(db, Today, "wifi", [new ProcessTraffic("curl", 200, 2), new ProcessTraffic("apt", 2048, 0)]);
        // Same day and process as a "wifi" row but another profile, so 7777 must not reach curl's
        // sums.
        UsageDatabase.AddUsage(db, Today, "eth0", [new ProcessTraffic("curl", 7777, 7777)]);
    }

    private HistoryViewModel NewHistory()
        => new(db, new PlaceholderProcessIconService(), links, dialog, new PlaceholderFileRevealService());

    private HistoryViewModel Filtered()
    {
        var history = NewHistory();
        history.SelectedProfile = "wifi";
        history.DateStart = Today.AddDays(-2);
        history.DateEnd = Today;
        history.FilterCommand.Execute(null);
        return history;
    }

    [Fact]
    public void Filter_sums_per_process_over_the_range()
    {
        var history = Filtered();

        // Profiles are listed sorted, from every profile in the database regardless of the filter.
        Assert.Equal(["eth0", "wifi"], history.Profiles);
        Assert.Equal(
            [("apt", 2048L, 0L), ("curl", 300L, 3L), ("ssh", 30L, 500L)],
            history.Rows.Select(r => (r.ProcessName, r.DownloadBytes, r.UploadBytes)));
        // Download is 2048+300+30 = 2378 bytes, 2378/1024 ≈ 2.32 KB; upload is 0+3+500 = 503
        // bytes, below 1 KB and so shown in bytes.
        Assert.Equal(("2.32 KB", "503 B"), (history.TotalDownloadText, history.TotalUploadText));
        Assert.True(history.HasLastFilter);
        Assert.Equal("wifi", history.LastFilteredProfile);
        Assert.Contains(" – ", history.LastFilteredRange);
    }

    [Fact]
    public void A_rows_search_opens_a_web_search_for_its_process()
    {
        Filtered().Rows.Single(r => r.ProcessName == "curl").SearchProcessCommand.Execute(null);

        // The opened link ends with the process name as its q parameter.
        Assert.EndsWith("?q=curl", Assert.Single(links.Opened));
    }

    [AvaloniaFact]
    public void Sorting_by_each_column_and_a_second_click_flips_the_order()
    {
        var history = Filtered();
        var indicator = new SortIndicatorControl { ColumnName = "Upload" };
        string[] Names() => history.Rows.Select(r => r.ProcessName).ToArray();

        // A first click on Upload sorts descending, 500, 3, 0, giving ssh, curl, apt; the
        // indicator shows ▼ for its own column when descending.
        history.SortCommand.Execute("Upload");
        indicator.CurrentSortColumn = history.CurrentSortColumn;
        indicator.IsSortDescending = history.IsSortDescending;
        Assert.Equal(["ssh", "curl", "apt"], Names());
        Assert.Equal("▼", indicator.Text);

        // A second click on the same column flips to ascending, and the indicator shows ▲.
        history.SortCommand.Execute("Upload");
        indicator.IsSortDescending = history.IsSortDescending;
        Assert.Equal(["apt", "curl", "ssh"], Names());
        Assert.Equal("▲", indicator.Text);

        // A first click on Process sorts by name ascending; the indicator still names Upload, so
        // it shows ↕ as a column not being sorted.
        history.SortCommand.Execute("Process");
        indicator.CurrentSortColumn = history.CurrentSortColumn;
        Assert.Equal(["apt", "curl", "ssh"], Names());
        Assert.Equal("↕", indicator.Text);
        history.SortCommand.Execute("Process");
        Assert.Equal(["ssh", "curl", "apt"], Names());
    }

    [Fact]
    public async Task Export_writes_the_file_and_reports_success_and_a_failing_write_reports_the_error()
    {
        var history = Filtered();
        dialog.Path = Path.Combine(TestData.NewFolder(), "usage.csv");

        // Export runs asynchronously, so the test waits for the status instead of reading it right
        // away.
        history.ExportCommand.Execute(null);
        await TestData.WaitUntil(() => history.ExportStatus.IsSuccess);
        Assert.Equal("usage.csv", history.ExportStatus.FileName);
        var lines = File.ReadAllLines(dialog.Path);
        Assert.Equal(5, lines.Length);
        // Only the filtered "wifi" data is written, so no line mentions eth0.
        Assert.DoesNotContain(lines, l => l.Contains("eth0"));

        // The folder does not exist, so the write fails and the view model reports a fixed error
        // message.
        dialog.Path = Path.Combine(TestData.NewFolder(), "missing-folder", "usage.json");
        history.ExportCommand.Execute(null);
        await TestData.WaitUntil(() => history.ExportStatus.IsError);
        Assert.Equal("Export failed.", history.ExportStatus.Message);
    }
}
