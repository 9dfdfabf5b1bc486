/*
 * Writes each startup milestone to the event log at most once per process, with the milliseconds
 * since the process started. Each milestone has its own flag, so they can be reported in any order
 * and repeats are ignored.
 */
using System.Diagnostics;

namespace OpenNetMeter.Utilities;

/// <summary>
/// Logged timing milestones for the startup path.
/// </summary>
internal static class StartupTiming
{
    /// <summary>
    /// Each flag is 0 until its milestone is logged and 1 afterwards.
    /// </summary>
    private static int captureBegunLogged;
    private static int etwEnabledLogged;
    private static int widgetShownLogged;
    private static int mainWindowBuiltLogged;
    private static int mainWindowPreWarmedLogged;
    private static int captureStartedLogged;

    public static void LogCaptureBegun() =>
        LogOnce(ref captureBegunLogged, "Startup: capture begun");

    public static void LogEtwEnabled() =>
        LogOnce(ref etwEnabledLogged, "Startup: ETW enabled");

    public static void LogWidgetShown() =>
        LogOnce(ref widgetShownLogged, "Startup: widget shown");

    public static void LogMainWindowBuilt() =>
        LogOnce(ref mainWindowBuiltLogged, "Startup: main window built");

    public static void LogMainWindowPreWarmed() =>
        LogOnce(ref mainWindowPreWarmedLogged, "Startup: main window pre-warmed");

    public static void LogCaptureStarted() =>
        LogOnce(ref captureStartedLogged, "Startup: capture started");

    private static void LogOnce(ref int flag, string milestone)
    {
        // Exchange sets the flag and returns its old value atomically, so only the first caller
        // logs, even if the log then fails.
        if (Interlocked.Exchange(ref flag, 1) != 0) return;
        try
        {
            using var process = Process.GetCurrentProcess();
            var elapsed = DateTime.Now - process.StartTime;
            EventLogger.Info($"{milestone} {(long)elapsed.TotalMilliseconds} ms after process start");
        }
        catch
        {
            // diagnostics must never break startup
        }
    }
}
