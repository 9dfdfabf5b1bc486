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
        ("Forever",  0),
    };

    public static DateTime? GetCutoff(DateTime today, int days)
    {
        // Null cutoff means nothing is dropped.
        if (days == 0) return null;
        if (days < 0) days = DefaultDays;
        return today.Date.AddDays(-days);
    }

    public static int Normalize(int days)
    {
        if (days == 0) return 0;
        if (days < 0) return DefaultDays;
        foreach (var (_, d) in Options)
        {
            // Options is ascending, so 100 rounds up to 180, and anything over 365 falls through
            // to Forever.
            if (d != 0 && d >= days) return d;
        }
        return 0;
    }

    public static int IndexOf(int days)
    {
        for (int i = 0; i < Options.Length; i++)
            if (Options[i].Days == days) return i;
        // This recursion ends only because DefaultDays appears in Options.
        return IndexOf(DefaultDays);
    }

    public static bool IsShorter(int newDays, int oldDays)
    {
        // Zero means Forever, the longest setting.
        if (newDays == 0) return false;
        if (oldDays == 0) return true;
        return newDays < oldDays;
    }
}
