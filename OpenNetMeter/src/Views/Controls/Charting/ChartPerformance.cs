using Avalonia;
using Avalonia.Media;

namespace OpenNetMeter.Views.Controls.Charting;

/// <summary>
/// Cubic Bezier stroke/fill builders for the chart curve.
/// </summary>
internal static class CurveBuilder
{
    public static StreamGeometry BuildStroke(IReadOnlyList<Point> points, double smoothness)
    {
        var geometry = new StreamGeometry();
        // With fewer than two points there is no segment to draw, so an empty geometry is
        // returned.
        if (points.Count < 2)
            return geometry;

        using StreamGeometryContext ctx = geometry.Open();
        ctx.BeginFigure(points[0], isFilled: false);
        AppendCurve(ctx, points, smoothness, clampBelowY: null);
        ctx.EndFigure(isClosed: false);
        return geometry;
    }

    /// <summary>
    /// Closed area under the curve down to <paramref name="baselineY"/>. Control
    /// points are clamped at-or-above the baseline so no bump overshoots it.
    /// </summary>
    public static StreamGeometry BuildFill(
        IReadOnlyList<Point> points,
        double smoothness,
        double baselineY)
    {
        var geometry = new StreamGeometry();
        if (points.Count < 2)
            return geometry;

        using StreamGeometryContext ctx = geometry.Open();
        // The fill starts on the baseline below the first point so the closed shape includes the
        // vertical edge up to the curve.
        ctx.BeginFigure(new Point(points[0].X, baselineY), isFilled: true);
        ctx.LineTo(points[0]);
        AppendCurve(ctx, points, smoothness, baselineY);
        // Drops back to the baseline under the last point; closing the figure then runs along the
        // baseline to the start.
        ctx.LineTo(new Point(points[points.Count - 1].X, baselineY));
        ctx.EndFigure(isClosed: true);
        return geometry;
    }

    /// <summary>
    /// Catmull-Rom style: each segment's control points follow the neighbouring points, with the
    /// first and last points repeated at the ends.
    /// </summary>
    private static void AppendCurve(
        StreamGeometryContext ctx,
        IReadOnlyList<Point> points,
        double smoothness,
        double? clampBelowY)
    {
        int count = points.Count;
        for (int i = 0; i < count - 1; i++)
        {
            Point p0 = points[Math.Max(i - 1, 0)];
            Point p1 = points[i];
            Point p2 = points[i + 1];
            Point p3 = points[Math.Min(i + 2, count - 1)];

            // With smoothness 1, points at X 0, 10, 20 give c1.X = 10 + (20 - 0) / 6, about 13.3,
            // one sixth of the neighbour span.
            var c1 = new Point(
                p1.X + ((p2.X - p0.X) * smoothness / 6d),
                p1.Y + ((p2.Y - p0.Y) * smoothness / 6d));
            var c2 = new Point(
                p2.X - ((p3.X - p1.X) * smoothness / 6d),
                p2.Y - ((p3.Y - p1.Y) * smoothness / 6d));

            // Smaller Y is higher on screen, so Min keeps control points at or above the baseline
            // and the fill never bulges below it.
            if (clampBelowY is { } baseline)
            {
                c1 = c1.WithY(Math.Min(c1.Y, baseline));
                c2 = c2.WithY(Math.Min(c2.Y, baseline));
            }

            ctx.CubicBezierTo(c1, c2, p2);
        }
    }

}

/// <summary>
/// Caches drawn label objects per slot, so a repaint can reuse last frame's
/// objects instead of rebuilding them when the label text is unchanged.
/// </summary>
internal sealed class LabelCache<TStyle, TValue>
    where TStyle : IEquatable<TStyle>
    where TValue : class
{
    private readonly Func<string, TStyle, TValue> build;

    private TStyle style = default!;
    private bool hasStyle;
    private string[] texts = [];
    private TValue?[] values = [];

    public LabelCache(Func<string, TStyle, TValue> build) => this.build = build;

    /// <summary>
    /// Total builds since construction.
    /// </summary>
    public int BuildCount { get; private set; }

    /// <summary>
    /// Returns the cached value for <paramref name="slot"/> when its text and the
    /// caller's style both match; otherwise builds a replacement. A style change
    /// drops every slot.
    /// </summary>
    public TValue Get(int slot, string text, TStyle currentStyle)
    {
        // A style change, or the first call, makes every cached value stale, so all slots are
        // cleared instead of checked one by one.
        if (!hasStyle || !currentStyle.Equals(style))
        {
            Array.Clear(texts);
            Array.Clear(values);
            style = currentStyle;
            hasStyle = true;
        }

        // Slots grow on demand; a negative slot is not handled here and fails on the index.
        if (slot >= values.Length)
        {
            // Texts and values are always the same length.
            Array.Resize(ref texts, slot + 1);
            Array.Resize(ref values, slot + 1);
        }

        TValue? cached = values[slot];
        // Needs a non-null value as well as matching text, since cleared or newly grown slots hold
        // null.
        if (cached is not null && string.Equals(texts[slot], text, StringComparison.Ordinal))
            return cached;

        TValue built = build(text, currentStyle);
        texts[slot] = text;
        values[slot] = built;
        BuildCount++;
        return built;
    }

    public void Clear()
    {
        Array.Clear(texts);
        Array.Clear(values);
        // Clearing hasStyle makes the next Get treat any style as new, even one equal to default.
        hasStyle = false;
        style = default!;
    }
}

/// <summary>
/// Holds one <see cref="Pen"/> per stroke slot across frames, so repeated draws
/// reuse the same pen instance.
/// </summary>
/// <remarks>
/// A slot's pen is rebuilt whenever any key changes and otherwise reused.
/// </remarks>
internal sealed class PenCache(int slots)
{
    /// <summary>
    /// Total pens built since construction.
    /// </summary>
    public int BuildCount { get; private set; }

    /// <summary>
    /// Returns the pen for <paramref name="slot"/>, rebuilding it only when the
    /// combined key changes. Brushes match by reference, the rest by value.
    /// </summary>
    public Pen Get(
        int slot,
        IBrush brush,
        double thickness,
        PenLineCap lineCap = PenLineCap.Flat,
        PenLineJoin lineJoin = PenLineJoin.Miter)
    {
        // The ref lets the rebuild below overwrite the array entry in place rather than a copy of
        // the struct.
        ref Entry entry = ref entries[slot];
        Pen? pen = entry.Pen;

        // Brushes are compared by reference, so an equal but separate brush instance still forces
        // a rebuild.
        if (pen is not null
            && ReferenceEquals(entry.Brush, brush)
            && entry.Thickness == thickness
            && entry.LineCap == lineCap
            && entry.LineJoin == lineJoin)
        {
            return pen;
        }

        // The pen is assigned inside the Entry call so the same instance is stored and returned.
        entry = new Entry(brush, thickness, lineCap, lineJoin, pen = new Pen(
            brush: brush,
            thickness: thickness,
            dashStyle: null,
            lineCap: lineCap,
            lineJoin: lineJoin,
            miterLimit: 10));
        BuildCount++;
        return pen;
    }

    /// <summary>
    /// A slot outside 0..slots-1 throws on the index; nothing resizes this array.
    /// </summary>
    private readonly Entry[] entries = new Entry[slots];

    private readonly record struct Entry(
        IBrush Brush,
        double Thickness,
        PenLineCap LineCap,
        PenLineJoin LineJoin,
        Pen Pen);
}
