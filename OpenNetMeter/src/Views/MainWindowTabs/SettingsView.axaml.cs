/*
 * User control whose only behavior is loading its paired AXAML markup on construction.
 */
namespace OpenNetMeter.Views.MainWindowTabs
{
    using Avalonia.Controls;

    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            this.InitializeComponent();
        }
    }
}
