using Avalonia.Controls;
using OpenNetMeter.ViewModels;

namespace OpenNetMeter.Views;

/// <summary>
/// Shows a finished recording: its times, adapters, totals and rows, with Export.
/// </summary>
public partial class RecordingResultsWindow : Window
{
    public RecordingResultsWindow() => InitializeComponent();

    public RecordingResultsWindow(RecordingResultsViewModel results)
        : this()
    {
        DataContext = results;
    }
}
