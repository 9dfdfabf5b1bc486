/*
 * Holds one history row's process name and byte totals, formats them for display, and offers a
 * command that web-searches the process name. Only the icon can change after construction, so only
 * its setter raises PropertyChanged.
 */
using System;
using Avalonia.Media;
using System.ComponentModel;
using System.Windows.Input;
using OpenNetMeter.PlatformAbstractions;

namespace OpenNetMeter.ViewModels
{
    public sealed class HistoryRowViewModel(string processName, long downloadBytes, long uploadBytes, IExternalLinkService externalLinkService, IImage? icon = null) : INotifyPropertyChanged
    {
        private readonly IExternalLinkService externalLinkService = externalLinkService;
        private IImage? icon = icon;

        public IImage? Icon
        {
            get => icon;
            set
            {
                // Interfaces cannot overload ==, so this is a reference check; reassigning the
                // same image raises no event.
                if (icon == value) return;
                icon = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
            }
        }

        public string ProcessName { get; } = processName;
        public long DownloadBytes { get; } = downloadBytes;
        public long UploadBytes { get; } = uploadBytes;

        /// <summary>
        /// The lambda captures the constructor parameters, so each row's command searches that
        /// row's own name.
        /// </summary>
        public ICommand SearchProcessCommand { get; } = new RelayCommand(() => SearchOnline(externalLinkService, processName));

        /// <summary>
        /// Opens a web search for a process name; the Summary rows search the same way.
        /// </summary>
        internal static void SearchOnline(IExternalLinkService externalLinkService, string processName)
        {
            // Escaping keeps spaces or symbols in the name from breaking the query string.
            var query = Uri.EscapeDataString(processName);
            externalLinkService.Open($"https://www.google.com/search?q={query}");
        }

        /// <summary>
        /// Recomputed on every read; no change event is needed because the byte counts never
        /// change.
        /// </summary>
        public string DownloadText => ByteSizeFormatter.FormatBytes(DownloadBytes);
        public string UploadText => ByteSizeFormatter.FormatBytes(UploadBytes);
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
