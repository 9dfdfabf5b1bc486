using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Utilities;
using System;
using System.Diagnostics;

namespace OpenNetMeter.Services;

/// <summary>
/// Opens a URI in the user's default application (browser, preferences panel, ...).
/// </summary>
public sealed class ExternalLinkService : IExternalLinkService
{
    /// <summary>
    /// Hands the URI to the shell so the platform picks the default handler; launch failures are
    /// logged, never thrown to the caller.
    /// </summary>
    public void Open(string uri)
    {
        // Null, empty or whitespace-only input is ignored rather than logged as a failure.
        if (string.IsNullOrWhiteSpace(uri))
            return;

        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            EventLogger.Error($"Failed to open external link '{uri}'", ex);
        }
    }
}
