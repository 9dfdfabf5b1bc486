namespace OpenNetMeter.Utilities;

/// <summary>
/// external URLs the app points users at. kept in one place so they stay
/// consistent and easy to update across the UI and the diagnostics report.
/// </summary>
internal static class ExternalLinks
{
    /// <summary>donation / support page (Buy Me a Coffee).</summary>
    public const string SupportUri = "https://buymeacoffee.com/example-dev";
}
