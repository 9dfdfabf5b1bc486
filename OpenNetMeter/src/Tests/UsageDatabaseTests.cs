/*
 * Runs UsageDatabase against real SQLite files in temporary folders. The tests check that repeated
 * saves add up, how the day cutoff works, and that reading a missing file gives empty results
 * without creating it.
 */
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Services;
using OpenNetMeter.ViewModels;

namespace OpenNetMeter.Tests;

public class UsageDatabaseTests
{
    /// <summary>
    /// A fixed day keeps the results independent of the current date.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 10);

    [Fact]
    public void Saving_twice_adds_to_the_same_rows_and_the_given_readers_read_the_sums()
    {
        var db = Path.Combine(TestData.NewFolder(), "usage.db");
        // For eth0, curl sums to 100 + 50 = 150 down and 10 + 1 = 11 up, and ssh stays 5/7. The
        // wlan0 row is kept apart, so eth0's totals are 155/18.
        UsageDatabase.AddUsage(db, Day, "eth0", [new ProcessTraffic("curl", 100, 10), new ProcessTraffic("ssh", 5, 7)]);
        UsageDatabase.AddUsage(db, Day, "eth0", [new ProcessTraffic("curl", 50, 1)]);
        UsageDatabase.AddUsage(db, Day, "wlan0", [new ProcessTraffic("curl", 1000, 1000)]);

        var rows = UsageExporter.ReadRows(db, "eth0");
        Assert.Equal(
            [new UsageExportRow(DateOnly.FromDateTime(Day), "eth0", "curl", 150, 11), new UsageExportRow(DateOnly.FromDateTime(Day), "eth0", "ssh", 5, 7)],
            rows);
        Assert.Equal((155L, 18L), UsageSinceTracker.ReadDbTotals(db, "eth0", Day, Day));
        // Names come back sorted and include every adapter that has usage rows.
        Assert.Equal(["eth0", "wlan0"], UsageDatabase.ReadAdapterNames(db));
    }

    [Fact]
    public void DeleteBefore_keeps_the_cutoff_day_and_drops_the_day_before()
    {
        var db = Path.Combine(TestData.NewFolder(), "usage.db");
        UsageDatabase.AddUsage(db, Day.AddDays(-1), "eth0", [new ProcessTraffic("curl", 1, 1)]);
        UsageDatabase.AddUsage(db, Day, "eth0", [new ProcessTraffic("curl", 2, 2)]);

        // The cutoff day itself is kept and the day before is removed.
        UsageDatabase.DeleteBefore(db, Day);

        var row = Assert.Single(UsageExporter.ReadRows(db));
        Assert.Equal(DateOnly.FromDateTime(Day), row.Date);
    }

    [Fact]
    public void A_missing_database_reads_as_empty()
    {
        var db = Path.Combine(TestData.NewFolder(), "missing.db");

        Assert.Empty(UsageExporter.ReadRows(db));
        Assert.Empty(UsageDatabase.ReadAdapterNames(db));
        Assert.Equal((0L, 0L), UsageSinceTracker.ReadDbTotals(db, "eth0", Day, Day));
        // None of the readers create the file.
        Assert.False(File.Exists(db));
    }
}
