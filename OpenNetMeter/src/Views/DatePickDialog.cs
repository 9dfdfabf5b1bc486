using Avalonia.Controls;
using Avalonia.Layout;

namespace OpenNetMeter.Views;

/// <summary>
/// The small dialog behind the widget's "Choose date…": a calendar limited to the days that are
/// still kept, with OK and Cancel. Closes with the chosen day, or null.
/// </summary>
internal sealed class DatePickDialog : Window
{
    public DatePickDialog(DateTime? earliest, DateTime latest, DateTime current)
    {
        Title = "Usage from";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var calendar = new Calendar
        {
            DisplayDateStart = earliest,
            DisplayDateEnd = latest,
            DisplayDate = current,
            SelectedDate = current
        };
        var ok = new Button { Content = "OK", IsDefault = true };
        ok.Click += (_, _) => Close(calendar.SelectedDate);
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => Close(null);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(12),
            Spacing = 8,
            Children =
            {
                calendar,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { ok, cancel }
                }
            }
        };
    }
}
