using System.Collections.Concurrent;
using OpenNetMeter.Views.Controls.Charting;

namespace OpenNetMeter.Tests;

/// <summary>
/// The pacing decision each connection-chart frame is scheduled on. After the
/// last sample lands the chart gets one ease at cadence, then must go quiet
/// until the next sample.
/// </summary>
public class ChartFramePacerTests
{
    private const double SlideMs = 100;
    private const double EaseMs = 350;

    /// <summary>
    /// Fixes the slide at 100 ms and the ease at 350 ms so each test only varies the four
    /// timestamps.
    /// </summary>
    private static ChartFramePacer.Decision Decide(
        long nowMs, long lastSampleMs, long maxTransitionStartMs, long lastDrawMs) =>
        ChartFramePacer.Decide(nowMs, lastSampleMs, maxTransitionStartMs, lastDrawMs, SlideMs, EaseMs);

    [Fact]
    public void Ease_animation_draws_at_cadence_then_stops()
    {
        // Sample and transition both start at 0, so the slide settles at 100 ms and the ease at
        // 350 ms.
        const long maxStart = 0, sample = 0;

        // Mid-ease past 30 ms since the last draw: draw and keep ticking.
        var mid = Decide(nowMs: 100, sample, maxStart, lastDrawMs: 50);
        // At 100 ms the slide has just settled but the ease has not, and 100 - 50 = 50 ms clears
        // the 30 ms floor.
        Assert.True(mid.ShouldDraw);
        Assert.True(mid.KeepRunning);

        // Too soon after the last draw: skip the frame, keep waiting.
        var tooSoon = Decide(nowMs: 100, sample, maxStart, lastDrawMs: 90);
        // Only 100 - 90 = 10 ms since the last draw, under the 30 ms floor, yet the ease is still
        // pending so frames stay scheduled.
        Assert.False(tooSoon.ShouldDraw);
        Assert.True(tooSoon.KeepRunning);

        // Past the longest ease: one final frame, then the chart goes quiet.
        var done = Decide(nowMs: 400, sample, maxStart, lastDrawMs: 350);
        // 400 - 0 = 400 ms is past the 350 ms ease and the 100 ms slide, so the final frame draws
        // whatever the draw gap.
        Assert.True(done.ShouldDraw);
        Assert.False(done.KeepRunning);
    }

    [Fact]
    public void Done_easing_still_lands_the_newest_sample_before_idling()
    {
        // Eases finished at 400; a sample arrived at 510, inside the 100 ms
        // slide window. Stopping here would leave the tip stuck at an eased
        // position until the next sample.
        var result = Decide(nowMs: 520, lastSampleMs: 510, maxTransitionStartMs: 0, lastDrawMs: 400);

        // The ease settled long ago, but 520 - 510 = 10 ms is inside the slide, and 120 ms since
        // the last draw clears the floor.
        Assert.True(result.ShouldDraw);
        Assert.True(result.KeepRunning);
    }

    [Fact]
    public void Chart_stops_once_easing_and_slide_have_both_settled()
    {
        // Slide settled at 400 and ease at 350, both before 1000, so this is the closing frame.
        var result = Decide(nowMs: 1000, lastSampleMs: 300, maxTransitionStartMs: 0, lastDrawMs: 500);

        Assert.True(result.ShouldDraw);
        Assert.False(result.KeepRunning);
    }

    [Fact]
    public void Fresh_input_during_idle_keeps_the_animation_alive()
    {
        // A new sample arriving mid-ease resets the transition start; the next
        // animation tick must keep running to ease towards it.
        var result = Decide(nowMs: 120, lastSampleMs: 110, maxTransitionStartMs: 110, lastDrawMs: 90);

        // Only KeepRunning is checked; 120 - 90 = 30 ms also sits exactly on the draw floor.
        Assert.True(result.KeepRunning);
    }
}
