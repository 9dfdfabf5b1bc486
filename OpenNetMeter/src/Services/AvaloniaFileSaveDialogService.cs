/*
 * Shows a save-file picker on the desktop main window and returns a local path, or null when there
 * is no main window or the chosen file has no local path. The file type options supply both the
 * picker's filters and its default extension. After the pick, ResolvePath adds the extension of
 * the selected type, or of the first type, unless the name already ends in an offered extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using OpenNetMeter.PlatformAbstractions;

namespace OpenNetMeter.Services;

public sealed class AvaloniaFileSaveDialogService : IFileSaveDialogService
{
    public async Task<string?> PickSavePathAsync(string title, string suggestedFileName, IReadOnlyList<FileTypeOption> fileTypes)
    {
        var window = GetMainWindow();
        if (window == null)
            return null;

        var options = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = fileTypes.Count > 0 ? fileTypes[0].Extension : null,
            ShowOverwritePrompt = true,
            FileTypeChoices = fileTypes.Select(t => new FilePickerFileType(t.Name)
            {
                Patterns = [$"*.{t.Extension}"]
            }).ToList()
        };

        var result = await window.StorageProvider.SaveFilePickerWithResultAsync(options);
        if (result.File?.TryGetLocalPath() is not { } path)
            return null;

        // Types are matched by display name; with no match, selectedType is null and ResolvePath
        // falls back to the first type.
        var selectedType = fileTypes.FirstOrDefault(t => t.Name == result.SelectedFileType?.Name);
        return ResolvePath(path, selectedType, fileTypes);
    }

    internal static string ResolvePath(string path, FileTypeOption? selectedType, IReadOnlyList<FileTypeOption> fileTypes)
    {
        var currentExtension = System.IO.Path.GetExtension(path).TrimStart('.');
        var hasAlternateHtmlExtension = fileTypes.Any(t => string.Equals(t.Extension, "html", StringComparison.OrdinalIgnoreCase));
        // Extensions compare case-insensitively, and "htm" is accepted when "html" is offered.
        // Example: with csv then html offered and html selected, "report" becomes "report.html",
        // "report.HTM" stays as is, and "report.txt" becomes "report.txt.html".
        if (fileTypes.Any(t => string.Equals(t.Extension, currentExtension, StringComparison.OrdinalIgnoreCase)) ||
            (hasAlternateHtmlExtension && string.Equals(currentExtension, "htm", StringComparison.OrdinalIgnoreCase)))
            return path;

        var targetType = selectedType ?? (fileTypes.Count > 0 ? fileTypes[0] : null);
        return targetType != null ? $"{path}.{targetType.Extension}" : path;
    }

    private static Avalonia.Controls.Window? GetMainWindow()
        => (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
