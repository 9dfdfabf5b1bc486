/*
 * Sets up the summary tab by giving its trend-bar list and usage-row list their panels and
 * per-item templates in code once the markup is loaded.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using OpenNetMeter.ViewModels;
using OpenNetMeter.ViewModels.MainWindowTabs;

namespace OpenNetMeter.Views.MainWindowTabs;

public partial class SummaryView : UserControl
{
    public SummaryView()
    {
        InitializeComponent();
        // This must follow InitializeComponent, because the named list fields are only assigned
        // when the markup loads.
        TrendBarsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)SummaryTemplates.BuildBarsPanel());
        TrendBarsList.ItemTemplate = new FuncDataTemplate<WeeklyTrendBarViewModel>((_, _) => SummaryTemplates.BuildBar());
        UsageRowsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)SummaryTemplates.BuildItemsPanel());
        UsageRowsList.ItemTemplate = new FuncDataTemplate<SummaryUsageRowViewModel>((_, _) => BuildUsageRow());
    }
}
