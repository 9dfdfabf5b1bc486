namespace OpenNetMeter.Views.Controls.Charting;

/// <summary>
/// When the connection chart should next draw. Samples arrive far less often
/// than frames, so most eased frames would re-draw an identical picture.
/// </summary>
/// <remarks>
/// Kept free of Avalonia types (timestamps are plain milliseconds) so the
/// scheduling rules are unit-testable without a window.
/// </remarks>
internal static class ChartFramePacer
{
    /// <summary>
    /// Floor on the gap between eased animation draws (~33 fps).
    /// </summary>
    public const long MinFrameIntervalMs = 30;

    /// <summary>Sentinel accepted by callers that have never drawn.</summary>
    public const long NeverDrawnMs = long.MinValue / 2;

    /// <summary>
    /// ShouldDraw says whether this frame paints; KeepRunning says whether another frame should be
    /// requested.
    /// </summary>
    public readonly record struct Decision(bool ShouldDraw, bool KeepRunning);

    /// <summary>
    /// Decides whether the frame requested at <paramref name="nowMs"/> should
    /// draw, and whether animation frames should stay scheduled afterwards.
    /// </summary>
    /// <remarks>
    /// Two animations can be pending at once and they settle on different
    /// clocks:
    /// - the slide: <paramref name="slideDurationMs"/> after the last sample;
    /// - the point easing: up to <paramref name="maxEaseDurationMs"/> after the
    ///   latest transition started.
    ///
    /// Once both have settled, one final frame is drawn and the frames stop.
    /// </remarks>
    public static Decision Decide(
        long nowMs,
        long lastSampleMs,
        long maxTransitionStartMs,
        long lastDrawMs,
        double slideDurationMs,
        double maxEaseDurationMs)
    {
        // Measured from the last sample; equality counts as settled, so a frame exactly at the
        // duration ends the slide.
        bool scaleSettled = nowMs - lastSampleMs >= slideDurationMs;
        bool easeSettled = nowMs - maxTransitionStartMs >= maxEaseDurationMs;

        // The closing frame ignores the 30 ms floor so the settled picture is always painted
        // before frames stop.
        if (scaleSettled && easeSettled)
            return new Decision(ShouldDraw: true, KeepRunning: false);

        // While either animation is pending, frames keep coming but draws are throttled to one per
        // 30 ms.
        return new Decision(
            ShouldDraw: nowMs - lastDrawMs >= MinFrameIntervalMs,
            KeepRunning: true);
    }
}
