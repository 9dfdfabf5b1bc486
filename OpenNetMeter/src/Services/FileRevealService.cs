/*
 * Opens the platform file browser at a saved file. On Windows, when the file exists, Explorer
 * opens with that file selected. Otherwise the shell opens the file's containing folder. Blank
 * paths and missing folders end quietly, and any exception from launching is logged instead of
 * thrown.
 */
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Utilities;
using System;
using System.Diagnostics;
using System.IO;

namespace OpenNetMeter.Services;

/// <summary>
/// Shows saved files from the GUI process via the platform shell, keeping ProcessStartInfo
/// in this Avalonia service boundary.
/// </summary>
public sealed class FileRevealService : IFileRevealService
{
    public void Reveal(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        try
        {
            // Explorer is started directly, without shell execute. The path is wrapped in quotes
            // inside the /select argument so that a path with spaces stays one argument.
            if (OperatingSystem.IsWindows() && File.Exists(filePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{filePath}\"",
                    UseShellExecute = false
                });
                return;
            }

            // This is also reached on Windows when the file itself is gone but its folder still
            // exists. A bare file name gives an empty directory, which returns early.
            var directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return;

            Process.Start(new ProcessStartInfo
            {
                FileName = directory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            EventLogger.Error($"Failed to reveal file '{filePath}'", ex);
        }
    }
}
