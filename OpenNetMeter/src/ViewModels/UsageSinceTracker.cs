/*
 * Tracks download and upload totals since a chosen day by adding stored per-day sums from an
 * SQLite database to the growth of live session counters. Rebase records the stored totals and the
 * current session counters as baselines. Advance then recomputes Download and Upload from newer
 * counter values. FreezeSession folds the current totals into the stored part, so the counters can
 * restart from zero without losing what was reached.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.ViewModels;

internal sealed record WeeklyTrendData(DateTime Today, System.Collections.Generic.Dictionary<int, (long Received, long Sent)> DailyTotals);

internal sealed class UsageSinceTracker
{
    private readonly Func<string, DateTime, DateTime, (long Recv, long Sent)> readTotals;
    private long dbDownloadBaseline, dbUploadBaseline, sessionDownloadBaseline, sessionUploadBaseline;

    /// <summary>
    /// Days are compared as the integer Year*10000+Month*100+Day, which orders them by date, so
    /// BETWEEN covers whole days at both ends; SUM yields NULL when no rows match.
    /// </summary>
    internal const string TotalsSql = "SELECT SUM(pd.DataReceived) AS TotalRecv, SUM(pd.DataSent) AS TotalSent FROM ProcessDate pd WHERE pd.AdapterID = (SELECT ID FROM Adapter WHERE Name = @AdapterName) AND pd.DateID IN (SELECT ID FROM Date WHERE (Year * 10000 + Month * 100 + Day) BETWEEN @StartDate AND @EndDate)";

    public UsageSinceTracker()
        : this((adapter, from, to) => ReadDbTotals(UsageDatabase.ResolveDatabasePath(), adapter, from, to))
    {
    }

    /// <summary>
    /// The injected reader gets the adapter name, the start day and the end day; the public
    /// constructor binds it to the database file on disk.
    /// </summary>
    internal UsageSinceTracker(Func<string, DateTime, DateTime, (long Recv, long Sent)> readTotals)
        => this.readTotals = readTotals;

    public long Download { get; private set; }

    public long Upload { get; private set; }

    public DateTime FromDate { get; private set; } = DateTime.Today;

    public void Rebase(string adapterName, DateTime fromDate, long sessionDownload, long sessionUpload)
        => Rebase(fromDate, sessionDownload, sessionUpload, ReadTotals(adapterName, fromDate));

    /// <summary>
    /// A blank adapter name skips the lookup and gives zero totals; otherwise the range runs from
    /// fromDate's day through today.
    /// </summary>
    public (long Recv, long Sent) ReadTotals(string adapterName, DateTime fromDate)
        => string.IsNullOrWhiteSpace(adapterName)
            ? (0, 0)
            : readTotals(adapterName, fromDate.Date, DateTime.Today);

    public void Rebase(DateTime fromDate, long sessionDownload, long sessionUpload, (long Recv, long Sent) dbTotals)
    {
        FromDate = fromDate.Date;
        sessionDownloadBaseline = sessionDownload;
        sessionUploadBaseline = sessionUpload;
        (dbDownloadBaseline, dbUploadBaseline) = dbTotals;
        // Advancing with the same counters gives zero session growth, so Download starts at the
        // stored total. Example: stored 500 and session 200 at rebase, then session 350 later,
        // gives Download 650.
        Advance(sessionDownload, sessionUpload);
    }

    public void Advance(long sessionDownload, long sessionUpload)
    {
        // Math.Max keeps a total from falling below its stored part when a session counter drops
        // under its baseline.
        Download = dbDownloadBaseline + Math.Max(0, sessionDownload - sessionDownloadBaseline);
        Upload = dbUploadBaseline + Math.Max(0, sessionUpload - sessionUploadBaseline);
    }

    // Drops the session baseline while keeping the current totals, so that
    // session counters restarting from 0 continue on top of what was reached.
    public void FreezeSession()
    {
        dbDownloadBaseline = Download;
        dbUploadBaseline = Upload;
        sessionDownloadBaseline = 0;
        sessionUploadBaseline = 0;
    }

    internal static (long Recv, long Sent) ReadDbTotals(string dbPath, string adapterName, DateTime startDate, DateTime endDate)
    {
        try
        {
            if (!File.Exists(dbPath))
                return (0, 0);

            var rangeStart = startDate.Date;
            var rangeEnd = endDate.Date;
            // A reversed range is swapped so that BETWEEN still matches days.
            if (rangeEnd < rangeStart)
                (rangeStart, rangeEnd) = (rangeEnd, rangeStart);

            using SqliteConnection connection = UsageDatabase.OpenReadOnlyConnection(dbPath);
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = TotalsSql;
            cmd.Parameters.AddWithValue("@AdapterName", adapterName);
            cmd.Parameters.AddWithValue("@StartDate", UsageDatabase.ToDateInt(rangeStart));
            cmd.Parameters.AddWithValue("@EndDate", UsageDatabase.ToDateInt(rangeEnd));
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // An empty match comes back as NULL sums, which are read as zero.
                long recv = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
                long sent = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
                return (recv, sent);
            }
        }
        catch (Exception ex)
        {
            // Any failure to open or query is logged and treated as zero usage, just as a missing
            // database file is.
            EventLogger.Error($"Failed to read usage totals from database for adapter '{adapterName}'", ex);
        }
        return (0, 0);
    }
}
