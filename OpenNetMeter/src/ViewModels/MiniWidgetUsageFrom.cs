using System;
using System.Globalization;
using OpenNetMeter.Models;

namespace OpenNetMeter.ViewModels
{
    /// <summary>
    /// The day from which the mini widget sums its usage: today, until the
    /// user picks another day.
    /// </summary>
    /// <remarks>
    /// The stored form stays symbolic (an empty value means "today follows the
    /// calendar"); any other day is stored as an invariant date.
    /// </remarks>
    internal static class MiniWidgetUsageFrom
    {
        /// <summary>
        /// Stored mode numbers. Anything other than ModeUsageFrom is treated as the session view.
        /// </summary>
        public const int ModeSession = 0;
        public const int ModeUsageFrom = 1;

        /// <summary>The stored value for "today keeps following the calendar".</summary>
        public const string FollowToday = "";

        /// <summary>Parsed and written with the invariant culture.</summary>
        private const string StorageFormat = "yyyy-MM-dd";

        /// <summary>Falls back to the session view for a mode this build doesn't know.</summary>
        public static int NormalizeMode(int mode) =>
            mode == ModeUsageFrom ? ModeUsageFrom : ModeSession;

        /// <summary>The chosen day, clamped; unparsable means "today".</summary>
        public static DateTime Resolve(string? stored, DateTime today, int retentionDays)
        {
            // Drops the time of day so that a time-stamped "today" still compares by day.
            today = today.Date;
            // Null, blank and whitespace-only values all mean "follow today", as do strings that
            // do not match yyyy-MM-dd exactly.
            return string.IsNullOrWhiteSpace(stored)
                || !DateTime.TryParseExact(stored, StorageFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsed)
                ? today
                : Clamp(parsed, today, retentionDays);
        }

        /// <summary>
        /// A future day becomes today, and a day older than retention is pulled
        /// back to the retention cutoff.
        /// </summary>
        public static DateTime Clamp(DateTime date, DateTime today, int retentionDays)
        {
            today = today.Date;
            date = date.Date;
            if (date > today)
            {
                return today;
            }
            // A null cutoff means no lower bound, so any past day is kept.
            var cutoff = HistoryRetention.GetCutoff(today, retentionDays);
            return cutoff is { } floor && date < floor
                ? floor
                : date;
        }

        /// <summary>
        /// Today or a later day is stored as FollowToday so the choice keeps moving with the
        /// calendar. A past day is stored as a fixed yyyy-MM-dd date.
        /// </summary>
        public static string ToStored(DateTime date, DateTime today) =>
            date.Date >= today.Date
                ? FollowToday
                : date.ToString(StorageFormat, CultureInfo.InvariantCulture);

        public static bool IsFollowToday(string? stored) => string.IsNullOrWhiteSpace(stored);
    }
}
