/*
 * Holds the user's settings as plain properties serialized with System.Text.Json. Load
 * deserializes the file or falls back to a new instance, then records the path; Save writes every
 * serialized property back, indented, to that path. Both log and swallow any exception, so a
 * broken file or a failed write leaves the app running on defaults or unsaved values. FilePath is
 * excluded from JSON and set only by Load, so Save writes where the settings were loaded from.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using OpenNetMeter.Models;
using OpenNetMeter.Utilities;
using OpenNetMeter.ViewModels;

namespace OpenNetMeter.Properties
{
    /// <summary>
    /// The user's settings, kept as JSON in settings.json in the app's data folder. A missing or
    /// unreadable file gives the defaults.
    /// </summary>
    internal sealed class AppSettings
    {
        public bool DarkMode { get; set; }
        public int HistoryRetentionDays { get; set; } = HistoryRetention.DefaultDays;
        public SpeedMagnitude SpeedMagnitude { get; set; } = SpeedMagnitude.Auto;
        public string PinnedAdapterId { get; set; } = string.Empty;
        public string PinnedAdapterName { get; set; } = string.Empty;
        public bool StartMinimized { get; set; }
        public bool MiniWidgetVisible { get; set; } = true;
        /// <summary>0 (opaque) to 100 (fully transparent).</summary>
        public int MiniWidgetTransparency { get; set; }
        public bool MiniWidgetPinned { get; set; }
        public int MiniWidgetUsageMode { get; set; } = ViewModels.MiniWidgetUsageFrom.ModeSession;
        public string MiniWidgetUsageFrom { get; set; } = ViewModels.MiniWidgetUsageFrom.FollowToday;
        /// <summary>
        /// Both stay null until the widget has been moved; while either is null, MiniWidgetService
        /// places the widget at the bottom right of the screen.
        /// </summary>
        public int? MiniWidgetX { get; set; }
        public int? MiniWidgetY { get; set; }

        [JsonIgnore]
        public string FilePath { get; private set; } = string.Empty;

        public static string DefaultPath => Path.Combine(Global.GetFilePath(), "settings.json");

        public static AppSettings Load(string path)
        {
            AppSettings? settings = null;
            try
            {
                if (File.Exists(path))
                    settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                EventLogger.Error($"Failed to read settings from '{path}'", ex);
            }

            // Covers a missing file, unreadable or invalid JSON and a null result alike.
            settings ??= new AppSettings();
            settings.FilePath = path;
            return settings;
        }

        public void Save()
        {
            try
            {
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                EventLogger.Error($"Failed to save settings to '{FilePath}'", ex);
            }
        }
    }
}
