using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using OpenNetMeter.PlatformAbstractions;

namespace OpenNetMeter.ViewModels;

/// <summary>
/// Drives the export-status banner read-out: shows progress while a worker
/// runs, a success line with the rows-exported count plus a clickable
/// path on success, or an error line on failure.
/// </summary>
public sealed class ExportStatusViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Default time the success state stays visible before <see cref="ExportStatusViewModel"/>
    /// hides it. Five seconds gives the user enough time to notice the message
    /// and reveal the file before the banner collapses.
    /// </summary>
    public static readonly TimeSpan DefaultSuccessDisplayTime = TimeSpan.FromSeconds(5);

    private readonly IFileRevealService fileRevealService;
    private readonly TimeSpan successDisplayTime;
    private readonly RelayCommand revealCommand;
    private CancellationTokenSource? hideCts;

    public ExportStatusViewModel(IFileRevealService fileRevealService)
        : this(fileRevealService, DefaultSuccessDisplayTime)
    {
    }

    /// <param name="fileRevealService">Reveals successfully-exported files in the OS file manager.</param>
    /// <param name="successDisplayTime">How long the success state stays on screen before automatically hiding.</param>
    public ExportStatusViewModel(IFileRevealService fileRevealService, TimeSpan successDisplayTime)
    {
        this.fileRevealService = fileRevealService;
        this.successDisplayTime = successDisplayTime;
        // CanExecute reads CanReveal, so every change to visibility, path or error state must
        // raise CanExecuteChanged.
        this.revealCommand = new RelayCommand(Reveal, () => this.CanReveal);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private string message = string.Empty;
    private bool isError;
    private bool isShown;
    private string? filePath;

    /// <summary>Headline message rendered next to the icon — empty when the status is hidden.</summary>
    public string Message => this.message;

    /// <summary>True when the message is an error rather than a success/progress report.</summary>
    public bool IsError => this.isError;

    /// <summary>True for a successful export. The success state carries the exported file path.</summary>
    public bool IsSuccess => this.filePath != null && !this.isError;

    /// <summary>True while the banner is meant to be visible; flips back to false once the success timer fires.</summary>
    public bool IsVisible => this.isShown;

    /// <summary>Absolute path of the file just exported; null when the status is hidden or in an error state.</summary>
    public string? FilePath => this.filePath;

    /// <summary>File name of the exported file, for the inline "Reveal &lt;file&gt;" hyperlink.</summary>
    public string FileName => this.filePath != null ? Path.GetFileName(this.filePath) : string.Empty;

    /// <summary>True when a successful export is on screen and the user can reveal the file in the OS file manager.</summary>
    public bool CanReveal => this.IsSuccess && this.isShown;

    /// <summary>Command bound to the inline reveal hyperlink; reveals the file via <see cref="IFileRevealService"/>.</summary>
    public ICommand RevealCommand => this.revealCommand;

    /// <summary>Shows the in-progress state. Call as the first step of a background export.</summary>
    public void ShowProgress()
    {
        // Progress stays visible until the export finishes; no file path is shown mid-export.
        this.Set("Exporting...", isError: false, null);
    }

    /// <summary>Shows the success state with the number of rows exported and the destination path.</summary>
    /// <remarks>
    /// The success state hides itself after the configured display time so the banner
    /// does not linger after the user has had a chance to read it.
    /// </remarks>
    public void ShowSuccess(int rowCount, string path)
    {
        // The message ends in "to" because the file-name hyperlink follows it. N0 adds group
        // separators in the current culture.
        this.Set($"Exported {rowCount:N0} rows to", isError: false, path);
        // Must come after Set. Set cancels and clears hideCts, so calling this first would cancel
        // the new timer.
        this.HideAfterDelay();
    }

    /// <summary>Shows the error state for a failed export.</summary>
    public void ShowError()
    {
        this.Set("Export failed.", isError: true, null);
    }

    /// <summary>Clears the status so no banner is rendered.</summary>
    public void Clear()
    {
        this.Set(string.Empty, isError: false, null);
    }

    private void Reveal()
    {
        if (this.filePath != null)
        {
            this.fileRevealService.Reveal(this.filePath);
        }
    }

    /// <summary>
    /// Fire-and-forget: the caller does not wait. Only cancellation is caught here.
    /// </summary>
    private async void HideAfterDelay()
    {
        var cts = new CancellationTokenSource();
        this.hideCts = cts;
        try
        {
            await Task.Delay(this.successDisplayTime, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Only the most recent timer may hide the banner. A stale delay that finished while a
        // newer state was set must not hide it.
        if (ReferenceEquals(this.hideCts, cts))
        {
            this.Hide();
        }
    }

    private void Hide()
    {
        // Message and path are kept, so IsSuccess stays true, but CanReveal turns false.
        this.isShown = false;
        this.OnPropertyChanged(nameof(this.IsVisible));
        this.OnPropertyChanged(nameof(this.CanReveal));
        this.revealCommand.RaiseCanExecuteChanged();
    }

    private void Set(string newMessage, bool isError, string? path)
    {
        // Any new state cancels a pending auto-hide, so progress, error or a later success is
        // never hidden by an older timer.
        this.hideCts?.Cancel();
        this.hideCts = null;
        this.message = newMessage;
        this.isError = isError;
        this.filePath = path;
        // An empty message means hidden, which is how Clear hides the banner.
        this.isShown = newMessage.Length > 0;
        this.OnPropertyChanged(nameof(this.Message));
        this.OnPropertyChanged(nameof(this.IsError));
        this.OnPropertyChanged(nameof(this.IsSuccess));
        this.OnPropertyChanged(nameof(this.IsVisible));
        this.OnPropertyChanged(nameof(this.FilePath));
        this.OnPropertyChanged(nameof(this.FileName));
        this.OnPropertyChanged(nameof(this.CanReveal));
        this.revealCommand.RaiseCanExecuteChanged();
    }

    private void OnPropertyChanged(string propertyName)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
