/*
 * Exports a traffic recording on a thread-pool thread, writing through
 * UsageExporter.WriteFileAtomically. The output format follows the extension: .json goes to
 * WriteJson, .html or .htm to WriteHtml, and anything else to CSV. All three writers read the same
 * process list from recording.GetProcesses. Running durations are measured against the current
 * local time, so exporting a still-running recording twice gives different durations.
 */
using OpenNetMeter.Models;
using OpenNetMeter.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace OpenNetMeter.Services;

/// <summary>
/// Writes a recording as an aggregate per-process usage table: CSV, JSON or a self-contained
/// HTML summary, chosen by the file extension.
/// </summary>
internal static class RecordingExporter
{
    // Local time with its UTC offset.
    private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:sszzz";

    /// <summary>
    /// Writes one CSV row per process, repeating the recording-level columns on every row. A
    /// recording with no processes produces only the header line.
    /// </summary>
    public static void WriteCsv(TextWriter writer, TrafficRecording recording)
    {
        writer.WriteLine("RecordingStart,RecordingEnd,DurationSeconds,Adapters,Process,DownloadBytes,UploadBytes");

        // A session without a stop time leaves the RecordingEnd cell empty.
        var recordingStart = UsageExporter.EscapeCsv(recording.StartedAt.ToString(DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture));
        var recordingStop = UsageExporter.EscapeCsv(recording.StoppedAt?.ToString(DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
        var durationSeconds = GetDurationSeconds(recording).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // All adapter names are joined with "; " into one cell, which is then escaped as a single
        // CSV field.
        var adapters = UsageExporter.EscapeCsv(string.Join("; ", recording.Adapters));

        foreach (var entry in recording.GetProcesses())
        {
            writer.Write(recordingStart);
            writer.Write(',');
            writer.Write(recordingStop);
            writer.Write(',');
            writer.Write(durationSeconds);
            writer.Write(',');
            writer.Write(adapters);
            writer.Write(',');
            writer.Write(UsageExporter.EscapeCsv(entry.Process));
            writer.Write(',');
            writer.Write(entry.DownloadBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.Write(',');
            writer.WriteLine(entry.UploadBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Unlike the CSV, the JSON also carries the two recording totals. When the using declaration
    /// disposes the writer at the end of the method, its buffered output is flushed into the
    /// stream.
    /// </summary>
    public static void WriteJson(Stream stream, TrafficRecording recording)
    {
        // Offsets (e.g. "-04:00") mark the machine's local time so another machine cannot
        // misread the timestamps as UTC.
        using var jsonWriter = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true
        });
        jsonWriter.WriteStartObject();
        // The offset comes from the DateTime's Kind: a Local or Unspecified value gets the
        // machine's offset, and a Utc value gets +00:00.
        jsonWriter.WriteString("startedAt", new DateTimeOffset(recording.StartedAt));
        if (recording.StoppedAt is { } stoppedAt)
            jsonWriter.WriteString("stoppedAt", new DateTimeOffset(stoppedAt));
        else
            jsonWriter.WriteNull("stoppedAt");
        // This is whole seconds, as in the CSV, so 90.9 seconds is written as 90.
        jsonWriter.WriteNumber("durationSeconds", GetDurationSeconds(recording));
        jsonWriter.WriteStartArray("adapters");
        foreach (var adapter in recording.Adapters)
            jsonWriter.WriteStringValue(adapter);

        jsonWriter.WriteEndArray();
        jsonWriter.WriteNumber("totalDownloadBytes", recording.TotalDownload);
        jsonWriter.WriteNumber("totalUploadBytes", recording.TotalUpload);
        jsonWriter.WriteStartArray("processes");

        foreach (var entry in recording.GetProcesses())
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WriteString("process", entry.Process);
            jsonWriter.WriteNumber("downloadBytes", entry.DownloadBytes);
            jsonWriter.WriteNumber("uploadBytes", entry.UploadBytes);
            jsonWriter.WriteEndObject();
        }

        jsonWriter.WriteEndArray();
        jsonWriter.WriteEndObject();
    }

    /// <summary>
    /// Writes the self-contained HTML summary: the totals as meta tiles, then the same
    /// per-process aggregate the CSV carries, ranked by <see cref="HtmlReport.WriteProcessTable"/>.
    /// </summary>
    internal static void WriteHtml(TextWriter writer, TrafficRecording recording)
    {
        // Written in order: document start, the six meta tiles, the ranked process table, and the
        // footer.
        HtmlReport.WriteDocumentStart(writer, "OpenNetMeter recording");
        HtmlReport.WriteMeta(writer,
        [
            ("Started", HtmlReport.FormatDateTime(recording.StartedAt)),
            ("Ended", recording.StoppedAt is { } endedAt ? HtmlReport.FormatDateTime(endedAt) : "Still running"),
            ("Duration", TrafficRecording.FormatElapsed(recording.GetDuration(DateTime.Now))),
            ("Adapters", recording.Adapters.Count == 0 ? "None" : string.Join(", ", recording.Adapters)),
            (HtmlReport.TotalDownloadLabel, ByteSizeFormatter.FormatBytes(recording.TotalDownload)),
            (HtmlReport.TotalUploadLabel, ByteSizeFormatter.FormatBytes(recording.TotalUpload))
        ]);
        // Each process keeps only its name and byte counts. WriteProcessTable does the ranking, so
        // the order returned by GetProcesses does not matter here.
        HtmlReport.WriteProcessTable(writer, recording.GetProcesses().Select(p => (p.Process, p.DownloadBytes, p.UploadBytes)));
        HtmlReport.WriteDocumentEnd(writer);
    }

    public static Task ExportAsync(TrafficRecording recording, string outputPath)
    {
        // Task.Run moves the whole write off the calling thread, and any exception thrown while
        // writing surfaces through the returned task.
        return Task.Run(() => UsageExporter.WriteFileAtomically(outputPath, stream =>
        {
            // The extension is compared ignoring case. JSON is checked first, then HTML, and every
            // other extension, including none, produces CSV.
            if (string.Equals(Path.GetExtension(outputPath), ".json", StringComparison.OrdinalIgnoreCase))
                WriteJson(stream, recording);
            else if (HtmlReport.IsHtmlPath(outputPath))
            {
                // Disposing the writer at the end of this block flushes its buffered text into the
                // stream before the callback returns.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                WriteHtml(writer, recording);
            }
            else
            {
                // UTF-8 with BOM for CSV only; JSON and HTML stay BOM-free UTF-8.
                using var writer = new StreamWriter(stream, new UTF8Encoding(true));
                WriteCsv(writer, recording);
            }
        }));
    }

    // Whole seconds; the fraction is truncated.
    private static long GetDurationSeconds(TrafficRecording recording)
        => (long)recording.GetDuration(DateTime.Now).TotalSeconds;
}
