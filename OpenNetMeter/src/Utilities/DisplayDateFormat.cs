/*
 * Formats display dates in the current culture as day, abbreviated month and year, optionally with
 * the culture's short time.
 */
using System.Globalization;

namespace OpenNetMeter.Utilities;

internal static class DisplayDateFormat
{
    public static string Date(DateTime value) =>
        value.ToString("d MMM yyyy", CultureInfo.CurrentCulture);

    public static string DateTime(DateTime value) =>
        Date(value) + ", " + value.ToString("t", CultureInfo.CurrentCulture);
}
