/*
 * Builds an HTML report by writing straight into a TextWriter the caller supplies; the class keeps
 * no state of its own. A caller first calls WriteDocumentStart, then any mix of WriteMeta and the
 * table writers, and finally WriteDocumentEnd, which closes the elements the start opened. The
 * process and day tables share the same ranking, the empty-input paragraph, the WriteSize byte
 * cells and FormatShareWidth for the share bars. Every text or attribute value passes through
 * Encode before it is written.
 */
using OpenNetMeter.Utilities;
using OpenNetMeter.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace OpenNetMeter.Services;

/// <summary>
/// Shared, self-contained HTML summary output for the usage and recording report exporters:
/// one HTML5 document, all styling inline in its own style element (no scripts, no external
/// assets), light and dark color schemes plus printable output via media queries. Every
/// attacker-influenced value (process names, file names, adapter names) is HTML-encoded before
/// it is written.
/// </summary>
internal static class HtmlReport
{
    // Meta tiles carrying these labels get the download or upload color.
    public const string TotalDownloadLabel = "Total download";
    public const string TotalUploadLabel = "Total upload";

    /// <summary>
    /// This is written verbatim into the style element. Every rule reads its colors from the custom
    /// properties, so the dark-scheme and print blocks only need to redefine those variables. The
    /// share-bar widths come from inline style attributes, which the policy in WriteDocumentStart
    /// allows.
    /// </summary>
    private const string Css =
        ":root{--bg:#f4f6f8;--card:#fff;--text:#1c2127;--muted:#5f6b7a;--border:#dde2e8;--zebra:#f8f9fb;--hover:#eef1f5;--track:#e6eaef;--bar:#5b7fd6;--down:#4AA98C;--up:#E17717}\r\n" +
        "@media (prefers-color-scheme:dark){:root{--bg:#14171b;--card:#1c2026;--text:#e7eaee;--muted:#98a3b1;--border:#2e343c;--zebra:#20252b;--hover:#262d35;--track:#2c323a;--bar:#7b9be8;--down:#5ec3a3;--up:#f29a3f}}\r\n" +
        "*{box-sizing:border-box}\r\n" +
        "body{margin:0;padding:24px 16px;background:var(--bg);color:var(--text);font:14px/1.5 system-ui,-apple-system,\"Segoe UI\",Roboto,\"Helvetica Neue\",Arial,sans-serif}\r\n" +
        "main{max-width:960px;margin:0 auto}\r\n" +
        "h1{margin:0 0 16px;font-size:24px}\r\n" +
        "h2{margin:32px 0 12px;font-size:18px;overflow-wrap:anywhere}\r\n" +
        "h3{margin:20px 0 8px;font-size:12px;letter-spacing:.05em;text-transform:uppercase;color:var(--muted)}\r\n" +
        ".card{background:var(--card);border:1px solid var(--border);border-radius:8px;padding:16px 20px;box-shadow:0 1px 2px rgba(0,0,0,.06)}\r\n" +
        ".meta{display:grid;grid-template-columns:repeat(auto-fit,minmax(200px,1fr));gap:12px 24px;margin:0}\r\n" +
        ".meta dt{font-size:12px;color:var(--muted)}\r\n" +
        ".meta dd{margin:2px 0 0;font-size:15px;font-weight:600;overflow-wrap:anywhere}\r\n" +
        ".meta .dl{color:var(--down)}\r\n" +
        ".meta .ul{color:var(--up)}\r\n" +
        ".scroll{overflow-x:auto}\r\n" +
        "table{width:100%;border-collapse:collapse;background:var(--card);border:1px solid var(--border)}\r\n" +
        "th,td{padding:8px 12px;text-align:left;border-bottom:1px solid var(--border);overflow-wrap:anywhere}\r\n" +
        "th{font-size:12px;font-weight:600;color:var(--muted)}\r\n" +
        "tbody tr:nth-child(even){background:var(--zebra)}\r\n" +
        "tbody tr:last-child td{border-bottom:0}\r\n" +
        ".num{text-align:right;white-space:nowrap;font-variant-numeric:tabular-nums}\r\n" +
        "th.share,td.share{width:22%;min-width:90px}\r\n" +
        ".track{display:block;height:8px;border-radius:4px;background:var(--track);overflow:hidden}\r\n" +
        ".fill{display:block;height:100%;background:var(--bar)}\r\n" +
        ".hint{margin:0 0 8px;font-size:12px;color:var(--muted)}\r\n" +
        ".ptable{min-width:560px;background:var(--card);border:1px solid var(--border)}\r\n" +
        ".prow{display:grid;grid-template-columns:minmax(0,3fr) repeat(3,minmax(72px,1fr)) minmax(90px,1.4fr);gap:0 12px;align-items:center;padding:6px 8px}\r\n" +
        ".phead{font-size:12px;font-weight:600;color:var(--muted)}\r\n" +
        ".pitem{border-top:1px solid var(--border)}\r\n" +
        ".pitem:nth-child(odd){background:var(--zebra)}\r\n" +
        ".pname{overflow-wrap:anywhere}\r\n" +
        ".pitem>summary{list-style:none;cursor:pointer}\r\n" +
        ".pitem>summary::-webkit-details-marker{display:none}\r\n" +
        ".pitem>summary:hover{background:var(--hover)}\r\n" +
        ".pitem>summary:focus-visible{outline:2px solid var(--bar);outline-offset:-2px}\r\n" +
        ".pitem>summary .pname::before{content:\"\\25B8\";display:inline-block;width:1em;color:var(--muted)}\r\n" +
        ".pitem[open]>summary .pname::before{content:\"\\25BE\"}\r\n" +
        ".pstatic .pname{padding-left:1em}\r\n" +
        ".pday{border-top:1px dotted var(--border);font-size:13px;color:var(--muted)}\r\n" +
        ".pday .pname{padding-left:1em}\r\n" +
        ".empty{color:var(--muted)}\r\n" +
        "footer{margin-top:32px;font-size:12px;color:var(--muted)}\r\n" +
        "@media print{\r\n" +
        ":root{--bg:#fff;--card:#fff;--text:#000;--muted:#555;--border:#bbb;--zebra:#fff;--hover:#fff;--track:#fff;--bar:#555}\r\n" +
        "body{padding:0}\r\n" +
        ".card{box-shadow:none}\r\n" +
        "tr{break-inside:avoid}\r\n" +
        "thead{display:table-header-group}\r\n" +
        "h2,h3{break-after:avoid}\r\n" +
        ".track{border:1px solid #999}\r\n" +
        ".hint{display:none}\r\n" +
        ".ptable{min-width:0}\r\n" +
        ".pitem{break-inside:avoid}\r\n" +
        ".fill{-webkit-print-color-adjust:exact;print-color-adjust:exact}\r\n" +
        "}";

    /// <summary>
    /// WebUtility.HtmlEncode escapes angle brackets, ampersands and quotes. That makes its output
    /// safe both as element text and inside the double-quoted title attributes that WriteSize
    /// writes.
    /// </summary>
    public static string Encode(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// The extension check ignores case, so "Report.HTM" qualifies. A path with no extension gives
    /// an empty extension and returns false.
    /// </summary>
    public static bool IsHtmlPath(string path)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".htm", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The date becomes a DateTime at midnight, because the shared display formatter takes a
    /// DateTime.
    /// </summary>
    public static string FormatDate(DateOnly date) => DisplayDateFormat.Date(date.ToDateTime(TimeOnly.MinValue));

    public static string FormatDateTime(DateTime value) => DisplayDateFormat.DateTime(value);

    /// <summary>
    /// Opens html, body and main, and leaves them open for WriteDocumentEnd to close. The title is
    /// encoded once and used for both the title element and the h1.
    /// </summary>
    public static void WriteDocumentStart(TextWriter w, string title)
    {
        var encodedTitle = Encode(title);
        w.WriteLine("<!DOCTYPE html>");
        w.WriteLine("<html lang=\"en\">");
        w.WriteLine("<head>");
        w.WriteLine("<meta charset=\"utf-8\">");
        w.WriteLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        // default-src 'none' blocks scripts, images, fonts and any fetch. style-src
        // 'unsafe-inline' still lets the embedded style element and the inline width styles on the
        // share bars apply.
        w.WriteLine("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\">");
        w.WriteLine("<title>" + encodedTitle + "</title>");
        w.WriteLine("<style>");
        w.WriteLine(Css);
        w.WriteLine("</style>");
        w.WriteLine("</head>");
        w.WriteLine("<body>");
        w.WriteLine("<main>");
        w.WriteLine("<h1>" + encodedTitle + "</h1>");
    }

    public static void WriteDocumentEnd(TextWriter w)
    {
        // The footer shows the local time when the report is written, not the time of the data in
        // it.
        w.WriteLine("<footer>Generated by OpenNetMeter on " + Encode(FormatDateTime(DateTime.Now)) + "</footer>");
        w.WriteLine("</main>");
        w.WriteLine("</body>");
        w.WriteLine("</html>");
    }

    /// <summary>
    /// Each pair becomes a dt/dd pair wrapped in a div, so the CSS grid lays every pair out as one
    /// tile. An empty sequence still writes the card with an empty list.
    /// </summary>
    public static void WriteMeta(TextWriter w, IEnumerable<(string Label, string Value)> items)
    {
        w.WriteLine("<section class=\"card\">");
        w.WriteLine("<dl class=\"meta\">");
        foreach (var (label, value) in items)
        {
            // The switch compares exactly and case-sensitively against the two constants. A label
            // spelled any other way gets no color class.
            var tileClass = label switch
            {
                TotalDownloadLabel => " class=\"dl\"",
                TotalUploadLabel => " class=\"ul\"",
                _ => string.Empty
            };
            w.WriteLine($"<div><dt>{Encode(label)}</dt><dd{tileClass}>{Encode(value)}</dd></div>");
        }
        w.WriteLine("</dl>");
        w.WriteLine("</section>");
    }

    public static void WriteNoTraffic(TextWriter w)
    {
        w.WriteLine("<p class=\"empty\">No traffic recorded.</p>");
    }

    /// <summary>
    /// Ranks processes by combined traffic (heaviest first, name as a case-insensitive
    /// tie-break) with a share bar each, sized relative to the heaviest process.
    /// </summary>
    public static void WriteProcessTable(TextWriter w, IEnumerable<(string Process, long Download, long Upload)> rows)
    {
        // Rows are sorted by combined bytes, largest first; rows with equal totals are ordered by
        // name, ignoring case. For example, "b" and "A", both at 10 bytes, come out as "A", then
        // "b".
        var ranked = rows
            .OrderByDescending(r => r.Download + r.Upload)
            .ThenBy(r => r.Process, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no rows at all, only the "No traffic recorded." paragraph is written, with no table
        // headers.
        if (ranked.Count == 0)
        {
            WriteNoTraffic(w);
            return;
        }

        // After the descending sort, the first row holds the largest total, so its bar is full and
        // every other bar is scaled against it.
        var max = ranked[0].Download + ranked[0].Upload;

        w.WriteLine("<div class=\"scroll\">");
        w.WriteLine("<table>");
        w.WriteLine("<thead><tr><th>Process</th><th class=\"num\">Download</th><th class=\"num\">Upload</th><th class=\"num\">Total</th><th class=\"share\">Share</th></tr></thead>");
        w.WriteLine("<tbody>");
        foreach (var (process, download, upload) in ranked)
        {
            var total = download + upload;
            w.Write("<tr><td>" + Encode(process) + "</td>");
            WriteSize(w, "td", download);
            WriteSize(w, "td", upload);
            WriteSize(w, "td", total);
            // The bar width is set through an inline style, which the page's content policy
            // permits via 'unsafe-inline'.
            w.WriteLine("<td class=\"share\"><div class=\"track\"><div class=\"fill\" style=\"width:" + FormatShareWidth(total, max) + "%\"></div></div></td></tr>");
        }
        w.WriteLine("</tbody>");
        w.WriteLine("</table>");
        w.WriteLine("</div>");
    }

    /// <summary>
    /// The expandable-process shape: every process row is an HTML5 <c>details</c>/<c>summary</c>
    /// pair whose body lists one day row per day the process had traffic, so the aggregate can
    /// be drilled into in the browser without scripts. A process without any such day renders
    /// as a static row. The share bar renders on the process row only.
    /// </summary>
    public static void WriteExpandableProcessTable(TextWriter w, IEnumerable<(string Process, long Download, long Upload, IReadOnlyList<(DateOnly Date, long Download, long Upload)> Days)> rows)
    {
        // This uses the same ranking as WriteProcessTable, so both table shapes list processes in
        // the same order.
        var ranked = rows
            .OrderByDescending(r => r.Download + r.Upload)
            .ThenBy(r => r.Process, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (ranked.Count == 0)
        {
            WriteNoTraffic(w);
            return;
        }

        var max = ranked[0].Download + ranked[0].Upload;

        // The hint is hidden when printing by the .hint rule in the print block.
        w.WriteLine("<p class=\"hint\">Click a process to see its usage per day.</p>");
        w.WriteLine("<div class=\"scroll\">");
        w.WriteLine("<div class=\"ptable\">");
        w.WriteLine("<div class=\"prow phead\"><span>Process</span><span class=\"num\">Download</span><span class=\"num\">Upload</span><span class=\"num\">Total</span><span class=\"share\">Share</span></div>");
        foreach (var (process, download, upload, days) in ranked)
        {
            // Days with zero download and zero upload are dropped, and the rest are sorted by
            // date, oldest first. If no day remains, the process is written as a plain row that
            // cannot be expanded.
            var active = days.Where(d => d.Download != 0 || d.Upload != 0).OrderBy(d => d.Date).ToList();
            if (active.Count == 0)
            {
                // A static row has no summary, so it shows no disclosure arrow. The pstatic rule
                // pads its name by 1em so it lines up with names that do have the arrow.
                w.Write("<div class=\"pitem\"><div class=\"prow pstatic\">");
                WriteProcessCells(w, process, download, upload, max);
                w.WriteLine("</div></div>");
                continue;
            }

            // A details element starts closed. Opening it adds the open attribute, and the CSS
            // uses that to swap the arrow character.
            w.WriteLine("<details class=\"pitem\">");
            w.Write("<summary class=\"prow\">");
            WriteProcessCells(w, process, download, upload, max);
            w.WriteLine("</summary>");
            foreach (var (date, dayDownload, dayUpload) in active)
            {
                w.Write("<div class=\"prow pday\"><span class=\"pname\">" + Encode(FormatDate(date)) + "</span>");
                WriteSize(w, "span", dayDownload);
                WriteSize(w, "span", dayUpload);
                WriteSize(w, "span", dayDownload + dayUpload);
                // The empty span fills the fifth grid column, so a day row keeps the same five
                // columns as the header and shows no share bar.
                w.WriteLine("<span></span></div>");
            }
            w.WriteLine("</details>");
        }
        w.WriteLine("</div>");
        w.WriteLine("</div>");
    }

    public static void WriteDayTable(TextWriter w, IEnumerable<(DateOnly Date, long Download, long Upload)> rows)
    {
        // Day rows are sorted by date, oldest first. Unlike the expandable table, days with zero
        // traffic are kept.
        var ranked = rows.OrderBy(r => r.Date).ToList();
        if (ranked.Count == 0)
        {
            WriteNoTraffic(w);
            return;
        }

        w.WriteLine("<div class=\"scroll\">");
        w.WriteLine("<table>");
        w.WriteLine("<thead><tr><th>Date</th><th class=\"num\">Download</th><th class=\"num\">Upload</th><th class=\"num\">Total</th></tr></thead>");
        w.WriteLine("<tbody>");
        foreach (var (date, download, upload) in ranked)
        {
            w.Write("<tr><td>" + Encode(FormatDate(date)) + "</td>");
            WriteSize(w, "td", download);
            WriteSize(w, "td", upload);
            WriteSize(w, "td", download + upload);
            w.WriteLine("</tr>");
        }
        w.WriteLine("</tbody>");
        w.WriteLine("</table>");
        w.WriteLine("</div>");
    }

    /// <summary>
    /// Width of a share bar as a CSS percentage string: the Invariant format keeps the decimal
    /// point under a host locale that uses a comma separator, and the clamp keeps a total that
    /// exceeds the ranked leader from letting a bar step outside the track.
    /// </summary>
    internal static string FormatShareWidth(long total, long max)
    {
        // For example, a total of 150 against a max of 600 gives "25.0". When the leader's total
        // is 0, every bar gets "0.0" rather than dividing by zero, and a negative total is clamped
        // to "0.0".
        var percent = max > 0 ? (double)total / max * 100.0 : 0.0;
        return Math.Clamp(percent, 0.0, 100.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void WriteProcessCells(TextWriter w, string process, long download, long upload, long max)
    {
        // This writes the five spans that fill the prow grid. Both the static row and the summary
        // row use it, so the two row kinds line up.
        var total = download + upload;
        w.Write("<span class=\"pname\">" + Encode(process) + "</span>");
        WriteSize(w, "span", download);
        WriteSize(w, "span", upload);
        WriteSize(w, "span", total);
        w.Write("<span class=\"share\"><span class=\"track\"><span class=\"fill\" style=\"width:" + FormatShareWidth(total, max) + "%\"></span></span></span>");
    }

    /// <summary>
    /// Writes a right-aligned size cell carrying the exact byte count in a title attribute so
    /// the human-friendly figure (1.5 MB) still reads exactly on hover; the value is encoded
    /// like any other report word before it lands in the markup.
    /// </summary>
    private static void WriteSize(TextWriter w, string tag, long bytes)
    {
        // The invariant "N0" format gives comma group separators under any host locale. For
        // example, 1536 gives a title of "1,536 bytes".
        var exact = Encode(bytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " bytes");
        w.Write($"<{tag} class=\"num\" title=\"{exact}\">{Encode(ByteSizeFormatter.FormatBytes(bytes))}</{tag}>");
    }
}
