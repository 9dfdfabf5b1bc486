/*
 * Builds one row of the usage summary table in code: a five-column grid with a wide first column
 * and four value columns for download, upload and their totals. The first column nests its own
 * grid holding a search button, an app icon and the name. Every cell gets its content through
 * bindings on the row's data context, so the row holds no data itself. Colours and the search
 * glyph come from dynamic resources, so theme changes also reach rows already built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using OpenNetMeter.Models;
using OpenNetMeter.Services;
using OpenNetMeter.ViewModels;

namespace OpenNetMeter.Views.MainWindowTabs;

public partial class SummaryView : UserControl
{
    private static Control BuildUsageRow()
    {
        // The star weights add up to 7.8 (3 + 4 × 1.2), so the name column takes about 38% of the
        // width and each value column about 15%.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,1.2*,1.2*,1.2*,1.2*"),
            Margin = new Thickness(10, 4, 10, 4)
        };

        // The Auto columns keep the button and icon at natural size, and the star column gives the
        // rest to the name. MinWidth 0 lets that column shrink so the text wraps instead of
        // widening the row.
        var nameCell = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            MinWidth = 0
        };
        // No column is set on nameCell, so it sits in column 0 of the row.
        row.Children.Add(nameCell);

        var searchButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The command comes from the row's own data context, so a click acts on that row's item.
        searchButton.Bind(Button.CommandProperty, new Binding("SearchOnlineCommand"));
        ToolTip.SetTip(searchButton, "Search online");

        var searchIcon = new PathIcon
        {
            Width = 12,
            Height = 12
        };
        searchIcon.Bind(PathIcon.DataProperty, new DynamicResourceExtension("IconSearch"));
        searchIcon.Bind(PathIcon.ForegroundProperty, new DynamicResourceExtension("BrushTextSecondary"));
        searchButton.Content = searchIcon;
        nameCell.Children.Add(searchButton);

        var appIcon = new Image
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(4, 0, 0, 0)
        };
        // This is column 1 of nameCell, not of the outer row.
        Grid.SetColumn(appIcon, 1);
        appIcon.Bind(Image.SourceProperty, new Binding("Icon"));
        nameCell.Children.Add(appIcon);

        var nameText = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(nameText, 2);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextBody"));
        nameCell.Children.Add(nameText);

        AddValueCell(row, 1, "Download");
        AddValueCell(row, 2, "Upload");
        AddValueCell(row, 3, "TotalDownload");
        AddValueCell(row, 4, "TotalUpload");

        return row;
    }

    /// <summary>
    /// Used for row columns 1 to 4. Top alignment keeps each value at the top of the row when a
    /// wrapped name makes the row taller.
    /// </summary>
    private static void AddValueCell(Grid row, int column, string path)
    {
        var valueText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(valueText, column);
        valueText.Bind(TextBlock.TextProperty, new Binding(path));
        valueText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextBody"));
        row.Children.Add(valueText);
    }
}
