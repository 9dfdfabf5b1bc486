/*
 * Turns a byte count into a readable size, dividing by 1024 per step from B up to TB.
 */
namespace OpenNetMeter.ViewModels;

internal static class ByteSizeFormatter
{
    public static string FormatBytes(long value)
    {
        var suffixes = new[] { "B", "KB", "MB", "GB", "TB" };
        double displayValue = value;
        var suffixIndex = 0;
        // Stops at TB; 1536 becomes "1.5 KB", and negative values stay in B.
        while (displayValue >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            displayValue /= 1024;
            suffixIndex++;
        }

        return $"{displayValue:0.##} {suffixes[suffixIndex]}";
    }
}
