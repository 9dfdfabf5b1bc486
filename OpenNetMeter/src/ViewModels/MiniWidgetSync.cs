using System;
using OpenNetMeter.Models;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.ViewModels
{
    /// <summary>
    /// Keeps the mini widget in step with the summary. Subscribes to
    /// <see cref="SummaryViewModel.Flushed"/> and
    /// <see cref="SummaryViewModel.WidgetStateChanged"/>, then pushes the texts
    /// for the current mode. Disposing drops the subscriptions.
    /// </summary>
    internal sealed class MiniWidgetSync : IDisposable
    {
        private readonly SummaryViewModel summary;
        private readonly Func<bool> isUsageFromTotal;
        private readonly Action<MiniWidgetTexts> apply;

        /// <summary>
        /// Subscribes at once, so the caller must call Dispose to detach this instance from the
        /// summary.
        /// </summary>
        public MiniWidgetSync(SummaryViewModel summary, Func<bool> isUsageFromTotal, Action<MiniWidgetTexts> apply)
        {
            this.summary = summary;
            this.isUsageFromTotal = isUsageFromTotal;
            this.apply = apply;
            // Both events share one handler, and every change rebuilds every text.
            summary.Flushed += OnSummaryChanged;
            summary.WidgetStateChanged += OnSummaryChanged;
        }

        public void Dispose()
        {
            summary.Flushed -= OnSummaryChanged;
            summary.WidgetStateChanged -= OnSummaryChanged;
        }

        /// <summary>
        /// The texts for the current mode. The widget's title names the span it
        /// sums (since midnight, or since the chosen date); "Total" mode sums the
        /// running session instead.
        /// </summary>
        public void Sync()
        {
            var from = summary.WidgetUsageFromDate;
            // Exact DateTime equality, so this holds only when the date has a midnight time part
            // matching DateTime.Today.
            var followsToday = from == DateTime.Today;
            var fromDate = DisplayDateFormat.Date(from);
            // The title is built in both modes because it feeds the menu header either way.
            var title = followsToday ? "Usage from today" : "Usage from " + fromDate;

            // In usage-from mode the totals row shows the chosen span's sums; otherwise it shows
            // the current session.
            if (isUsageFromTotal())
            {
                apply(new MiniWidgetTexts(
                    summary.DownloadSpeedText,
                    summary.UploadSpeedText,
                    UsageFromMenuHeader: title,
                    TotalLabel: followsToday ? "Today:" : "Since:",
                    TotalToolTip: followsToday
                        ? "Usage today, since midnight"
                        : "Usage since " + fromDate,
                    summary.WidgetUsageDownloadText,
                    summary.WidgetUsageUploadText));
                // Without this return the session texts would overwrite the span texts just
                // applied.
                return;
            }

            apply(new MiniWidgetTexts(
                summary.DownloadSpeedText,
                summary.UploadSpeedText,
                title,
                "Total:",
                "Current session",
                summary.CurrentSessionDownloadText,
                summary.CurrentSessionUploadText));
        }

        /// <summary>
        /// The sender and event data are ignored; any event reruns Sync.
        /// </summary>
        private void OnSummaryChanged(object? sender, EventArgs e) => Sync();
    }

    /// <summary>
    /// The texts a mini-widget instance displays: the live speeds, the
    /// usage-from menu header, the totals row's label and tool tip, and that
    /// row's download and upload values. An equatable value.
    /// </summary>
    internal readonly record struct MiniWidgetTexts(
        string DownloadSpeedText,
        string UploadSpeedText,
        string UsageFromMenuHeader,
        string TotalLabel,
        string TotalToolTip,
        string TotalDownloadText,
        string TotalUploadText);
}
