using System;
using System.Collections.Generic;

namespace OpenNetMeter.Views;

/// <summary>
/// Pre-renders the main graph window while the process still starts hidden to
/// tray, so the first real open is fast without showing an empty window first.
/// </summary>
sealed class MainWindowPreWarm
{
    internal static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(2);
    internal const int FramesToWait = 2;

    readonly IPreWarmHost host;
    readonly List<Action> afterWarmUp = [];
    bool attempted;
    public bool IsWarmingUp { get; private set; }
    bool cloaked;
    bool movedOffScreen;
    bool showed;

    public MainWindowPreWarm(IPreWarmHost host) => this.host = host;

    // Shows the window briefly so the first real open is already populated.
    public bool TryStart(bool startMinimized)
    {
        if (!startMinimized || attempted || IsWarmingUp || host.HasBeenShown || host.IsVisible)
        {
            return false;
        }

        // This is set first, so a failed attempt is never retried.
        attempted = true;
        IsWarmingUp = true;

        try
        {
            host.BeginWarmUp();
            cloaked = host.TryCloak();
            if (!cloaked)
            {
                // The off-screen move is only a fallback. If neither hiding method works, nothing
                // is shown.
                movedOffScreen = host.TryMoveOffScreen();
                if (!movedOffScreen)
                {
                    Finish(completed: false);
                    return false;
                }
            }
            // This is set before Show, so a throwing Show still gets a Hide attempt in Finish.
            showed = true;

            host.Show();
            // Both callbacks call Finish, and whichever fires first ends the warm-up. The later
            // call does nothing because Finish returns once IsWarmingUp is false. MaxWait caps the
            // wait if frames never arrive.
            host.WaitForFrames(FramesToWait, () => Finish(completed: true));
            host.ScheduleTimeout(MaxWait, () => Finish(completed: true));
            return true;
        }
        catch (Exception exception)
        {
            host.LogFailure("Failed to pre-warm the main window", exception);
            Finish(completed: false);
            return false;
        }
    }

    // A user open during the warm-up waits for it to finish, then presents normally.
    public void OpenForUser() => RunWhenIdle(host.ShowNormally);

    public void RunWhenIdle(Action action)
    {
        if (IsWarmingUp)
        {
            afterWarmUp.Add(action);
            return;
        }

        action();
    }

    void Finish(bool completed)
    {
        if (!IsWarmingUp)
        {
            return;
        }

        try
        {
            if (showed)
            {
                host.Hide();
            }
        }
        catch (Exception exception)
        {
            host.LogFailure("Failed to hide the pre-warmed main window", exception);
        }
        finally
        {
            // Restore runs even if Hide throws, so IsWarmingUp always clears and queued actions
            // still run instead of waiting forever.
            Restore();
        }

        if (completed)
        {
            host.Completed();
        }

        // Actions queued during warm-up (e.g. a manual Open) run now,
        // against a normally presented window.
        var waiting = afterWarmUp.ToArray();
        afterWarmUp.Clear();
        foreach (var action in waiting)
        {
            action();
        }
    }

    // Undoes the cloak and the off-screen move, then ends the warm-up.
    void Restore()
    {
        try
        {
            if (cloaked)
            {
                host.Uncloak();
            }
        }
        catch (Exception exception)
        {
            host.LogFailure("Failed to uncloak the pre-warmed main window", exception);
        }

        try
        {
            if (movedOffScreen)
            {
                host.RestorePosition();
            }
        }
        catch (Exception exception)
        {
            host.LogFailure("Failed to restore the pre-warmed main window's position", exception);
        }
        finally
        {
            host.EndWarmUp();
            // This is cleared before queued actions run, so a RunWhenIdle call made from one of
            // them runs at once instead of being queued.
            IsWarmingUp = false;
        }
    }
}
