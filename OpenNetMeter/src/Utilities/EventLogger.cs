using OpenNetMeter.Properties;

namespace OpenNetMeter.Utilities;

/// <summary>
/// Appends dated lines to log.txt in the app's data folder. Logging must never break the caller,
/// so every failure is swallowed.
/// </summary>
internal static class EventLogger
{
    private static readonly object sync = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? ex = null, int eventId = 0, int category = 0)
        => Write("ERROR", $"[{eventId}/{category}] {message}{(ex is null ? string.Empty : ": " + ex)}");

    private static void Write(string level, string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}";
            lock (sync)
            {
                File.AppendAllText(Path.Combine(Global.GetFilePath(), "log.txt"), line);
            }
        }
        catch
        {
            // the log is best effort
        }
    }
}
