using Avalonia.Controls;

namespace OpenNetMeter.Views.MainWindowTabs
{
    public partial class HistoryView : UserControl
    {
        public HistoryView()
        {
            // Loads HistoryView.axaml, whose compiled bindings expect a HistoryViewModel DataContext.
            InitializeComponent();
        }
    }
}
