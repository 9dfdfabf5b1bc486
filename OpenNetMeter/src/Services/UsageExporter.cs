/*
 * Reads per-process daily usage rows from the SQLite usage database, optionally filtered by
 * adapter name and an inclusive date range, and writes them as CSV, JSON or an HTML report.
 * ExportAsync runs the read and the write on the thread pool and picks the format from the output
 * extension. It writes through WriteFileAtomically, so the destination changes only after a
 * complete write. Rows arrive ordered by date, adapter, then process, and the HTML writer regroups
 * them by adapter, process and day.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.ViewModels;

namespace OpenNetMeter.Services;

/// <summary>
/// One stored ProcessDate entry with its date, adapter and process names resolved. DownloadBytes
/// comes from DataReceived and UploadBytes from DataSent.
/// </summary>
internal sealed record UsageExportRow(
    DateOnly Date,
    string Adapter,
    string Process,
    long DownloadBytes,
    long UploadBytes);

/// <summary>
/// Exports stored per-process usage as CSV, JSON or an HTML report.
/// </summary>
internal static class UsageExporter
{
    public static List<UsageExportRow> ReadRows(string dbPath, string? adapter = null, DateTime? start = null, DateTime? end = null)
    {
        var rows = new List<UsageExportRow>();
        // A missing database yields an empty list, so an export of it writes a header-only or
        // empty report.
        if (!File.Exists(dbPath))
            return rows;

        using var connection = UsageDatabase.OpenReadOnlyConnection(dbPath);
        connection.Open();

        using var cmd = connection.CreateCommand();
        // WHERE 1 = 1 lets every optional filter below be appended as " AND …" whether or not an
        // earlier one was added.
        var sql = new StringBuilder("""
            SELECT d.Year, d.Month, d.Day, a.Name, p.Name, pd.DataReceived, pd.DataSent
            FROM ProcessDate pd
            JOIN Process p ON p.ID = pd.ProcessID
            JOIN Adapter a ON a.ID = pd.AdapterID
            JOIN Date d ON d.ID = pd.DateID
            WHERE 1 = 1
            """);

        if (adapter is not null)
        {
            sql.Append(" AND a.Name = @AdapterName");
            cmd.Parameters.AddWithValue("@AdapterName", adapter);
        }

        if (start is { } startDate)
        {
            // The stored date is packed as Year*10000 + Month*100 + Day, so month 3 day 5
            // contributes 305, and packed values sort like calendar dates. Both bounds use >= and
            // <=, so they are inclusive.
            sql.Append(" AND (d.Year * 10000 + d.Month * 100 + d.Day) >= @StartDate");
            cmd.Parameters.AddWithValue("@StartDate", UsageDatabase.ToDateInt(startDate));
        }

        if (end is { } endDate)
        {
            sql.Append(" AND (d.Year * 10000 + d.Month * 100 + d.Day) <= @EndDate");
            cmd.Parameters.AddWithValue("@EndDate", UsageDatabase.ToDateInt(endDate));
        }

        sql.Append(" ORDER BY d.Year, d.Month, d.Day, a.Name, p.Name");
        cmd.CommandText = sql.ToString();

        using var reader = cmd.ExecuteReader();
        // NULL names become empty strings and NULL byte counts become zero. The date columns are
        // read without a null check.
        while (reader.Read())
        {
            rows.Add(new UsageExportRow(
                new DateOnly(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2)),
                reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                reader.IsDBNull(5) ? 0 : reader.GetInt64(5),
                reader.IsDBNull(6) ? 0 : reader.GetInt64(6)));
        }

        return rows;
    }

    /// <summary>
    /// ExportAsync recognises the json and html extensions and writes CSV for any other extension.
    /// </summary>
    public static readonly IReadOnlyList<FileTypeOption> FileTypes =
    [
        new("CSV file", "csv"),
        new("JSON file", "json"),
        new("HTML report", "html"),
    ];

    public static void WriteCsv(TextWriter writer, IEnumerable<UsageExportRow> rows)
    {
        writer.WriteLine("Date,Adapter,Process,DownloadBytes,UploadBytes");
        foreach (var row in rows)
        {
            // Invariant culture keeps dates and numbers the same under every user locale.
            writer.Write(row.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            writer.Write(',');
            writer.Write(EscapeCsv(row.Adapter));
            writer.Write(',');
            writer.Write(EscapeCsv(row.Process));
            writer.Write(',');
            writer.Write(row.DownloadBytes.ToString(CultureInfo.InvariantCulture));
            writer.Write(',');
            writer.WriteLine(row.UploadBytes.ToString(CultureInfo.InvariantCulture));
        }
    }

    public static void WriteJson(Stream stream, IEnumerable<UsageExportRow> rows)
    {
        // Dispose flushes remaining output to the caller's stream; it does not close it.
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        writer.WriteStartObject();
        // exportedAt is the local time with its UTC offset.
        writer.WriteString("exportedAt", DateTimeOffset.Now);
        writer.WriteStartArray("rows");
        foreach (var row in rows)
        {
            writer.WriteStartObject();
            writer.WriteString("date", row.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            writer.WriteString("adapter", row.Adapter);
            writer.WriteString("process", row.Process);
            writer.WriteNumber("downloadBytes", row.DownloadBytes);
            writer.WriteNumber("uploadBytes", row.UploadBytes);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    internal static void WriteHtml(
        TextWriter writer,
        IReadOnlyList<UsageExportRow> rows,
        string? adapterFilter,
        DateTime? start,
        DateTime? end)
    {
        // Adapter sections are sorted case-insensitively, and each group keeps its rows in query
        // order.
        var byAdapter = rows.GroupBy(r => r.Adapter).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
        // With a filter, the profile line names the filter even if it matched no rows. Otherwise
        // it lists every adapter in the data, or "None" when there are no rows.
        var adapterProfileNames = adapterFilter is not null ? [adapterFilter] : byAdapter.Select(g => g.Key).ToList();
        var downTotal = rows.Sum(r => r.DownloadBytes);
        var upTotal = rows.Sum(r => r.UploadBytes);

        HtmlReport.WriteDocumentStart(writer, "OpenNetMeter usage report");
        HtmlReport.WriteMeta(writer,
        [
            ((adapterProfileNames.Count > 1 ? "Profiles" : "Profile"),
                adapterProfileNames.Count > 0 ? string.Join(", ", adapterProfileNames) : "None"),
            ("Period", FormatHtmlPeriod(rows, start, end)),
            (HtmlReport.TotalDownloadLabel, ByteSizeFormatter.FormatBytes(downTotal)),
            (HtmlReport.TotalUploadLabel, ByteSizeFormatter.FormatBytes(upTotal)),
        ]);

        // An empty export still produces the document and its meta block; the loop below then
        // writes no sections.
        if (rows.Count == 0)
            HtmlReport.WriteNoTraffic(writer);

        foreach (var adapterGroup in byAdapter)
        {
            writer.WriteLine("<section>");
            writer.WriteLine("<h2>" + HtmlReport.Encode(adapterGroup.Key) + "</h2>");

            writer.WriteLine("<h3>By process</h3>");
            HtmlReport.WriteExpandableProcessTable(writer, SummarizeProcesses(adapterGroup));

            writer.WriteLine("<h3>By day</h3>");
            // Each day row sums that adapter's traffic across all processes for the date.
            HtmlReport.WriteDayTable(
                writer,
                adapterGroup.GroupBy(r => r.Date)
                    .Select(g => (g.Key, g.Sum(r => r.DownloadBytes), g.Sum(r => r.UploadBytes))));

            writer.WriteLine("</section>");
        }

        HtmlReport.WriteDocumentEnd(writer);
    }

    /// <summary>
    /// Gives each process its totals plus a per-day breakdown, used as the rows and expanded detail
    /// of the process table.
    /// </summary>
    private static List<(string Process, long Down, long Up, IReadOnlyList<(DateOnly Date, long Down, long Up)> Days)>
        SummarizeProcesses(IEnumerable<UsageExportRow> adapterRows)
        => adapterRows
            .GroupBy(r => r.Process)
            .Select(g => (
                g.Key,
                g.Sum(r => r.DownloadBytes),
                g.Sum(r => r.UploadBytes),
                (IReadOnlyList<(DateOnly, long, long)>)g
                    .GroupBy(r => r.Date)
                    .Select(d => (d.Key, d.Sum(r => r.DownloadBytes), d.Sum(r => r.UploadBytes)))
                    .ToList()))
            .ToList();

    // Open ends fall back to the data's range; a single-day range doesn't read as "X – X".
    private static string FormatHtmlPeriod(IReadOnlyList<UsageExportRow> rows, DateTime? start, DateTime? end)
    {
        DateOnly? rangeStart = start is { } s ? DateOnly.FromDateTime(s) : null;
        DateOnly? rangeEnd = end is { } e ? DateOnly.FromDateTime(e) : null;

        if (rows.Count > 0)
        {
            // Only open ends are filled, so an explicit bound is kept even if no row reaches it.
            // For example, with start given, no end, and rows spanning days 1 to 10, the end
            // becomes day 10. "No data" appears only when a bound is open and there are no rows.
            rangeStart ??= rows.Min(r => r.Date);
            rangeEnd ??= rows.Max(r => r.Date);
        }

        if (rangeStart is null || rangeEnd is null)
            return "No data";
        return rangeStart == rangeEnd
            ? HtmlReport.FormatDate(rangeStart.Value)
            : HtmlReport.FormatDate(rangeStart.Value) + " – " + HtmlReport.FormatDate(rangeEnd.Value);
    }

    public static Task<int> ExportAsync(
        string dbPath,
        string outputPath,
        string? adapter = null,
        DateTime? start = null,
        DateTime? end = null)
        => Task.Run(() =>
        {
            // The query runs before the temp file is created, so a database failure leaves no file
            // behind.
            var rows = ReadRows(dbPath, adapter, start, end);

            WriteFileAtomically(outputPath, stream =>
            {
                // The JSON extension check ignores case, HTML is decided by HtmlReport.IsHtmlPath,
                // and anything else falls through to CSV.
                if (string.Equals(Path.GetExtension(outputPath), ".json", StringComparison.OrdinalIgnoreCase))
                {
                    WriteJson(stream, rows);
                }
                else if (HtmlReport.IsHtmlPath(outputPath))
                {
                    using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    WriteHtml(writer, rows, adapter, start, end);
                }
                else
                {
                    // CSV is written with a UTF-8 byte-order mark, while HTML is written without
                    // one.
                    using var writer = new StreamWriter(stream, new UTF8Encoding(true));
                    WriteCsv(writer, rows);
                }
            });
            // The result is the number of exported rows, which is zero when the database file is
            // missing.
            return rows.Count;
        });

    /// <summary>
    /// Writes through a sibling temp file and moves it over the destination once complete, so an overwritten
    /// report is never left truncated by a mid-write failure.
    /// </summary>
    internal static void WriteFileAtomically(string outputPath, Action<Stream> write)
    {
        // The temp file sits beside the destination, so the final move stays on the same volume.
        var tempPath = outputPath + ".tmp";
        try
        {
            // The stream is closed before the move, since the temp file must not be open when it
            // is moved.
            using (var stream = File.Create(tempPath))
                write(stream);
            File.Move(tempPath, outputPath, overwrite: true);
        }
        catch
        {
            // Cleanup errors are swallowed, so the bare throw rethrows the original write or move
            // failure with its stack intact.
            try { File.Delete(tempPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    internal static string EscapeCsv(string value)
    {
        // Prefix formula-injection chars with an apostrophe, since a leading =, +, -, @, tab or CR is otherwise evaluated by spreadsheet apps.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            value = "'" + value;

        // Quoting is applied only when a comma, quote, CR or LF is present, and embedded quotes
        // are doubled. For example, =1,2 becomes '=1,2 and is then written as "'=1,2".
        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0)
            return value;

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
