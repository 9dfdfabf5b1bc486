/*
 * Declares what a warm-up routine needs from a window: visibility queries, cloaking or off-screen
 * moves, show and hide, frame-count and timeout callbacks, position restore, completion and
 * failure logging.
 */
using System;

namespace OpenNetMeter.Views;

/// <summary>lightweight interface used to pre-warm the MiniWidget window at program startup.</summary>
internal interface IPreWarmHost
{
    bool HasBeenShown { get; }
    bool IsVisible { get; }
    void BeginWarmUp();
    bool TryCloak();
    bool TryMoveOffScreen();
    void Show();
    void WaitForFrames(int count, Action then);
    void ScheduleTimeout(TimeSpan delay, Action then);
    void Hide();
    void Uncloak();
    void RestorePosition();
    void EndWarmUp();
    void Completed();
    void ShowNormally();
    void LogFailure(string message, Exception ex);
}
