/*
 * Exercises the widget view model over a SummaryViewModel fed by a fake capture, and the widget
 * service on the headless platform. One test switches between session totals and usage-from totals
 * and checks that the chosen mode is saved. Another checks that a picked date earlier than the
 * retention cutoff is clamped to it. The last shows, moves and hides the real widget window,
 * checking its bound view model, the coordinates saved to settings and the visibility events in
 * order.
 */
using Avalonia.Headless.XUnit;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Properties;
using OpenNetMeter.Services;
using OpenNetMeter.Utilities;
using OpenNetMeter.ViewModels;
using OpenNetMeter.Views;

namespace OpenNetMeter.Tests;

public class MiniWidgetTests
{
    private readonly FakeCapture capture = new();
    private readonly string db = Path.Combine(TestData.NewFolder(), "usage.db");
    private readonly AppSettings settings = TestData.NewSettings();

    private MiniWidgetViewModel NewWidget(SummaryViewModel summary, DateTime? picked = null)
        => new(summary, settings, () => { }, () => { }, (_, _, _) => Task.FromResult(picked));

    [AvaloniaFact]
    public void The_widget_shows_the_session_or_the_usage_from_totals_through_the_sync()
    {
        // 3072 bytes received today are stored before the summary is built.
        UsageDatabase.AddUsage(db, DateTime.Today, "eth0", [new ProcessTraffic("curl", 3072, 0)]);
        var summary = TestData.NewSummary(capture, settings, db);
        var widget = NewWidget(summary);
        // One batch of 1024 down and 2048 up followed by one tick gives 1 KB/s and 2 KB/s, and
        // session totals of 1 KB and 2 KB.
        capture.Send(new ProcessTraffic("curl", 1024, 2048));
        summary.Tick();

        Assert.True(widget.IsCurrentSessionSelected);
        Assert.Equal(("1 KB/s", "2 KB/s"), (widget.DownloadSpeedText, widget.UploadSpeedText));
        Assert.Equal(("Total:", "Current session"), (widget.TotalLabel, widget.TotalToolTip));
        Assert.Equal(("1 KB", "2 KB"), (widget.DownloadTotalText, widget.UploadTotalText));

        widget.IsSelectedDateSelected = true;
        Assert.False(widget.IsCurrentSessionSelected);
        // Reloading from the settings file shows the new mode was saved as soon as it was
        // selected.
        Assert.Equal(MiniWidgetUsageFrom.ModeUsageFrom, AppSettings.Load(settings.FilePath).MiniWidgetUsageMode);
        Assert.Equal(("Today:", "Usage from today"), (widget.TotalLabel, widget.SelectedDateHeader));
        // Usage from today adds the stored 3072 to the session's 1024, giving 4096 = 4 KB down; up
        // is 0 + 2048 = 2 KB.
        Assert.Equal(("4 KB", "2 KB"), (widget.DownloadTotalText, widget.UploadTotalText));
    }

    [AvaloniaFact]
    public void Choosing_a_date_before_the_retention_cutoff_is_clamped_to_it()
    {
        var summary = TestData.NewSummary(capture, settings, db);
        var widget = NewWidget(summary, picked: DateTime.Today.AddDays(-400));

        widget.ChooseDateCommand.Execute(null);

        // The expected date is today minus the retention days, the same cutoff the summary
        // applies.
        var cutoff = DateTime.Today.AddDays(-settings.HistoryRetentionDays);
        Assert.Equal(cutoff, summary.WidgetUsageFromDate);
        Assert.True(widget.IsSelectedDateSelected);
        Assert.Equal("Usage from " + DisplayDateFormat.Date(cutoff), widget.SelectedDateHeader);
        Assert.Equal(("Since:", "Usage since " + DisplayDateFormat.Date(cutoff)), (widget.TotalLabel, widget.TotalToolTip));
    }

    [AvaloniaFact]
    public void The_widget_window_opens_on_the_headless_platform_with_its_view_model_bound()
    {
        var summary = TestData.NewSummary(capture, settings, db);
        var mainWindow = new MainWindow();
        // Disposing the service at the end closes the widget window.
        using var service = new MiniWidgetService(settings, summary, () => mainWindow, () => { });
        var shown = new List<bool>();
        service.VisibilityChanged += shown.Add;

        service.Show();
        var window = service.WidgetWindow!;
        Assert.True(window.IsVisible);
        Assert.IsType<MiniWidgetViewModel>(window.DataContext);
        window.Position = new Avalonia.PixelPoint(50, 60);
        // Setting Position raises the move handler, which writes the coordinates into settings.
        Assert.Equal((50, 60), (settings.MiniWidgetX, settings.MiniWidgetY));

        ((MiniWidgetViewModel)window.DataContext!).HideCommand.Execute(null);
        Assert.False(window.IsVisible);
        // Exactly one event for the show and one for the hide.
        Assert.Equal([true, false], shown);
    }
}
