namespace OpenNetMeter.Models;

/// <summary>
/// Decides whether the selected adapter can be counted right now.
/// </summary>
internal static class PinnedAdapterStatus
{
    private const string FallbackAdapterName = "the selected adapter";

    /// <summary>
    /// Gets the warning shown when a pin is enabled but its adapter is not up.
    /// </summary>
    public static string GetWarningText(string pinnedAdapterId, string pinnedAdapterName, bool isConnected)
    {
        // An empty id means no adapter is pinned, so no warning is shown; a connected pin also
        // yields an empty string.
        if (string.IsNullOrEmpty(pinnedAdapterId) || isConnected)
        {
            return string.Empty;
        }

        var label = string.IsNullOrWhiteSpace(pinnedAdapterName) ? FallbackAdapterName : pinnedAdapterName;
        return $"Pinned adapter \"{label}\" isn't connected — nothing is being counted";
    }
}
