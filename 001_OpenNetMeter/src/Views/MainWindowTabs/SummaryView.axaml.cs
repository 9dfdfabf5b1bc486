using Avalonia.Controls;
using OpenNetMeter.ViewModels;
using OpenNetMeter.ViewModels.MainWindowTabs;

namespace OpenNetMeter.Views.MainWindowTabs;

public partial class SummaryView : UserControl
{
    /// <summary>
    /// Layout comes from the paired AXAML file; totals come from the assigned view model.
    /// </summary>
    public SummaryView()
    {
        // Must run before any named control in the layout is accessed.
        InitializeComponent();
    }
}
