/*
 * Maps a retention length in days, with 0 meaning keep forever and negatives falling back to 60,
 * to a cutoff date, a listed option or its index, and compares two lengths.
 */
using System;

namespace OpenNetMeter.Models;

internal static class HistoryRetention
{
    public const int Forever = 0;
    public const int DefaultDays = 60;

    public static readonly (string Label, int Days)[] Options =
    {
        ("60 days",  60),
        ("180 days", 180),
        ("1 year",   365),
        ("Forever",  Forever),
    };

    public static DateTime? GetCutoff(DateTime today, int days)
    {
        if (days == Forever) return null;
        if (days < 0) days = DefaultDays;
        return today.Date.AddDays(-days);
    }

    /// <summary>
    /// Rounds up to the nearest listed length, so 90 becomes 180 and 400 becomes Forever.
    /// </summary>
    public static int Normalize(int days)
    {
        if (days == Forever) return Forever;
        if (days < 0) return DefaultDays;
        foreach (var (_, d) in Options)
        {
            if (d != Forever && d >= days) return d;
        }
        return Forever;
    }

    public static int IndexOf(int days)
    {
        for (int i = 0; i < Options.Length; i++)
            if (Options[i].Days == days) return i;
        // Unlisted values get the 60-day entry's index; 60 is listed, so this recursion ends.
        return IndexOf(DefaultDays);
    }

    public static bool IsShorter(int newDays, int oldDays)
    {
        // Forever counts as longer than any day count.
        if (newDays == Forever) return false;
        if (oldDays == Forever) return true;
        return newDays < oldDays;
    }
}
