/*
 * Builds the controls for a summary bar chart in code. A one-row grid lays out the bars, and each
 * bar stacks an upload slice over a download slice inside a clipped, bottom-aligned border, with a
 * day label underneath. The bindings look up properties by name, so each item must supply Tooltip,
 * BarHeight, UploadHeight, DownloadHeight, Label and IsZeroLabel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using OpenNetMeter.ViewModels;
namespace OpenNetMeter.Views.MainWindowTabs;
partial class SummaryView : UserControl
{
    private static class SummaryTemplates
    {
        public static Control BuildBarsPanel()
        {
            var panel = new UniformGrid();
            // A single row gives every bar an equal-width column, so five items make five columns.
            panel.Rows = 1;
            return panel;
        }

        public static Control BuildBar()
        {
            var grid = new Grid();
            // Row 0 has a fixed pixel height set by SummaryViewModel.BarRowHeight, and row 1 sizes
            // itself to the label.
            grid.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(SummaryViewModel.BarRowHeight, GridUnitType.Pixel)),
                new RowDefinition(GridLength.Auto),
            };
            grid.Margin = new Thickness(1, 0, 1, 0);
            grid.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

            var header = new Border();
            grid.Children.Add(header);
            Grid.SetRow(header, 0);
            header.CornerRadius = new CornerRadius(3, 3, 3, 3);
            header.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushHeaderRow"));

            // This border shares row 0 with the header and is added after it, so it draws on top.
            // Bottom alignment makes it grow upward as BarHeight rises.
            var bar = new Border();
            grid.Children.Add(bar);
            Grid.SetRow(bar, 0);
            bar.CornerRadius = new CornerRadius(3, 3, 3, 3);
            // Clipping keeps the stacked slices inside the rounded corners and within BarHeight.
            bar.ClipToBounds = true;
            bar.VerticalAlignment = VerticalAlignment.Bottom;
            bar.Bind(Layoutable.HeightProperty, new Binding("BarHeight"));

            var stack = new StackPanel();
            bar.Child = stack;

            var upload = new Border();
            stack.Children.Add(upload);
            upload.Bind(Layoutable.HeightProperty, new Binding("UploadHeight"));
            upload.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushUpload"));

            var download = new Border();
            stack.Children.Add(download);
            download.Bind(Layoutable.HeightProperty, new Binding("DownloadHeight"));
            download.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushDownload"));

            var label = new TextBlock();
            grid.Children.Add(label);
            Grid.SetRow(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Classes.Add("dayLabel");
            // Applies the "today" class only while IsZeroLabel is true, so styles can highlight
            // that label.
            label.BindClass("today", new Binding("IsZeroLabel"), null);
            label.FontSize = 9;
            label.Margin = new Thickness(0, 3, 0, 0);
            label.HorizontalAlignment = HorizontalAlignment.Center;

            return grid;
        }

        public static Control BuildItemsPanel()
        {
            return new VirtualizingStackPanel();
        }
    }
}
