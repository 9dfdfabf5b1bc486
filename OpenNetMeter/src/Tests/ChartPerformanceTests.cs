using System.Collections.Concurrent;
using Avalonia.Headless.XUnit;
using OpenNetMeter.Views.Controls.Charting;

namespace OpenNetMeter.Tests;

/// <summary>
/// The per-frame cost levers of the connection chart: pen reuse and label
/// caching across frames.
/// </summary>
public class ChartPerformanceTests
{
    [AvaloniaFact]
    public void Pen_cache_returns_the_same_pen_instance_for_the_same_brush_and_stroke()
    {
        // Four slots; the tests use slots 0 and 1 only.
        var caches = new PenCache(4);
        var brush = new Avalonia.Media.SolidColorBrush(0xFF008CFF);

        var first = caches.Get(0, brush, 1.25);
        var second = caches.Get(0, brush, 1.25);

        Assert.Same(first, second);
        // A second identical request must not count as a build.
        Assert.Equal(1, caches.BuildCount);
    }

    [AvaloniaFact]
    public void Pen_cache_rebuilds_when_brush_or_thickness_changes_and_isolates_slots()
    {
        var caches = new PenCache(4);
        var brush = new Avalonia.Media.SolidColorBrush(0xFF008CFF);

        var thin = caches.Get(0, brush, 1.25);
        var thick = caches.Get(0, brush, 2.0);
        Assert.NotSame(thin, thick);

        // A change rebuilds that slot only; each slot holds its own pen.
        var other = caches.Get(1, brush, 2.0);
        Assert.NotSame(thick, other);
        // Slot 1 starts empty, so its first request builds even though slot 0 already holds a pen
        // with the same key.
        Assert.Equal(3, caches.BuildCount);

        // Back to thin re-keys (the cache holds one pen per slot, not history).
        var again = caches.Get(0, brush, 1.25);
        Assert.NotSame(thin, again);
        // Builds so far: thin, thick, slot 1, and thin again = 4.
        Assert.Equal(4, caches.BuildCount);
    }

    [Fact]
    public void Label_cache_reuses_the_drawn_object_until_the_text_or_the_style_changes()
    {
        const int style = 12;
        // Each build returns a fresh object, so Same/NotSame tells a cache hit from a rebuild.
        var cache = new LabelCache<int, object>((text, _) => new object());

        object first = cache.Get(slot: 0, text: "1.5 MB", style);
        Assert.Same(first, cache.Get(slot: 0, text: "1.5 MB", style));
        Assert.Equal(1, cache.BuildCount);

        // Different label in the same slot rebuilds; so does a style change
        // even when the text is identical.
        object next = cache.Get(slot: 0, text: "1.6 MB", style);
        Assert.NotSame(first, next);

        object restyled = cache.Get(slot: 0, text: "1.6 MB", style + 1);
        Assert.NotSame(next, restyled);

        // Slot 5 grows the arrays; a new slot always builds even with text and style matching slot
        // 0.
        object morePoints = cache.Get(slot: 5, text: "1.6 MB", style + 1);
        Assert.NotSame(restyled, morePoints);
        // Builds: first, next, restyled, morePoints = 4; the first call is the only hit.
        Assert.Equal(4, cache.BuildCount);
    }

    [Fact]
    public void Label_cache_builds_each_slot_at_most_once_across_repeated_frames()
    {
        var cache = new LabelCache<int, object>((text, _) => new object());
        string[] labels = ["519 B", "654 KB", "1.4 MB", "789 MB"];

        for (int frame = 0; frame < 50; frame++)
        {
            for (int slot = 0; slot < labels.Length; slot++)
                cache.Get(slot, labels[slot], currentStyle: 7);
        }

        // 50 frames x 4 slots = 200 calls, yet only the first frame builds because text and style
        // never change.
        Assert.Equal(labels.Length, cache.BuildCount);
    }
}
