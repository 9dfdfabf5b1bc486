/*
 * Checks that changes made through SettingsViewModel take effect at once: the retention choice
 * prunes the usage database, pinning an adapter updates the capture and summary, and chosen values
 * are written to the settings file. Each test reads the results back from the database or by
 * reloading the settings file. It never relies on the view model's own state.
 */
using Avalonia.Headless.XUnit;
using OpenNetMeter.Models;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Properties;
using OpenNetMeter.Services;
using OpenNetMeter.ViewModels;

namespace OpenNetMeter.Tests;

public class SettingsViewModelTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temporary folder,
    /// database path and settings file.
    /// </summary>
    private readonly string db = Path.Combine(TestData.NewFolder(), "usage.db");
    private readonly AppSettings settings = TestData.NewSettings();

    /// <summary>
    /// Every view model built here shares the test's settings object and database path, with
    /// placeholder theme, widget and link services.
    /// </summary>
    private SettingsViewModel NewSettings(INetworkCaptureService capture, SummaryViewModel summary)
        => new(settings, new NoOpThemeService(), capture, new PlaceholderMiniWidgetService(), summary, db, new FakeLinks());

    [AvaloniaFact]
    public void Shortening_the_retention_deletes_older_rows_and_lengthening_deletes_none()
    {
        // Two rows are stored, one 200 days old and one 100 days old, so a 180-day cutoff falls
        // between them.
        UsageDatabase.AddUsage(db, DateTime.Today.AddDays(-200), "eth0", [new ProcessTraffic("old", 1, 1)]);
        UsageDatabase.AddUsage(db, DateTime.Today.AddDays(-100), "eth0", [new ProcessTraffic("older", 1, 1)]);
        var capture = new FakeCapture();
        var vm = NewSettings(capture, TestData.NewSummary(capture, settings, db));

        // The selection passes through the 0-day entry first, so the 180-day choice below is a
        // change from the current value.
        vm.SelectedRetentionIndex = HistoryRetention.IndexOf(0);
        vm.SelectedRetentionIndex = HistoryRetention.IndexOf(180);
        // With 180 days kept, the 200-day-old row falls before the cutoff and is deleted, and the
        // 100-day-old "older" row stays.
        Assert.Equal(["older"], UsageExporter.ReadRows(db).Select(r => r.Process));

        // Lengthening to 365 days cannot bring back the deleted row and removes nothing, so one
        // row remains. The choice is still saved, as the reload below shows.
        vm.SelectedRetentionIndex = HistoryRetention.IndexOf(365);
        Assert.Single(UsageExporter.ReadRows(db));
        Assert.Equal(365, AppSettings.Load(settings.FilePath).HistoryRetentionDays);
    }

    [AvaloniaFact]
    public void Pinning_refreshes_the_adapter_selection_and_the_warning()
    {
        // A real NetworkProcess is used, with a first argument that throws if it is ever invoked.
        // The pinned id is read live from the shared settings.
        using var capture = new NetworkProcess(_ => throw new InvalidOperationException("not started"), () => settings.PinnedAdapterId);
        // Refreshing before the view models are built makes CurrentSnapshot hold the adapter
        // chosen automatically.
        capture.RefreshAdapterSelection();
        var summary = new SummaryViewModel(capture, settings, db, new InlineDispatcher(), new PlaceholderProcessIconService(),
            new FakeLinks(), new PlaceholderFileSaveDialogService(), new PlaceholderFileRevealService());
        var vm = NewSettings(capture, summary);
        var automaticName = capture.CurrentSnapshot.AdapterName;
        // The test needs the machine running it to have at least one adapter that can be chosen
        // automatically.
        Assert.NotEqual("", automaticName);

        // Pinning an id that no adapter has clears the snapshot's id and the summary's adapter
        // name, and the warning quotes the pinned display name.
        vm.SelectedAdapter = new AdapterChoice("no-such-adapter", "Travel Wi-Fi");
        Assert.Equal("", capture.CurrentSnapshot.AdapterId);
        Assert.Equal("", summary.AdapterName);
        Assert.Contains("\"Travel Wi-Fi\" isn't connected", summary.PinnedAdapterWarning);

        // The asserts show that the first entry unpins: the automatic adapter returns, the warning
        // clears and the stored pinned id is empty.
        vm.SelectedAdapter = vm.Adapters[0];
        Assert.Equal(automaticName, summary.AdapterName);
        Assert.Equal("", summary.PinnedAdapterWarning);
        Assert.Equal("", AppSettings.Load(settings.FilePath).PinnedAdapterId);
    }

    [AvaloniaFact]
    public void A_setting_survives_a_save_and_reload_and_an_unreadable_file_gives_defaults()
    {
        var capture = new FakeCapture();
        var vm = NewSettings(capture, TestData.NewSummary(capture, settings, db));

        // No save call is made; each setter persists on its own, which the reload below relies on.
        vm.DarkMode = true;
        vm.SelectedSpeedMagnitude = SpeedMagnitude.Mega;
        vm.WidgetTransparency = 40;

        var reloaded = AppSettings.Load(settings.FilePath);
        Assert.Equal((true, SpeedMagnitude.Mega, 40), (reloaded.DarkMode, reloaded.SpeedMagnitude, reloaded.MiniWidgetTransparency));

        // A file that is not valid JSON makes Load return defaults instead of throwing: dark mode
        // off, the default retention and the widget shown.
        File.WriteAllText(settings.FilePath, "{ not json");
        var defaults = AppSettings.Load(settings.FilePath);
        Assert.Equal((false, HistoryRetention.DefaultDays, true), (defaults.DarkMode, defaults.HistoryRetentionDays, defaults.MiniWidgetVisible));
    }
}
