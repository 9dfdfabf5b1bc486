/*
 * Loads the mini widget window's markup and lets a left-button press on its chrome start a system
 * window move, unless the bound view model marks the widget as pinned; a failed drag is logged
 * rather than thrown.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using OpenNetMeter.Utilities;
using OpenNetMeter.ViewModels;

namespace OpenNetMeter.Views;

public partial class MiniWidgetWindow : Window
{
    public MiniWidgetWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void WidgetChrome_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A pinned widget stays put, but if DataContext is null or another type, the drag still
        // goes ahead.
        if (DataContext is MiniWidgetViewModel viewModel && viewModel.IsPinned)
        {
            return;
        }

        try
        {
            BeginMoveDrag(e);
        }
        catch (Exception ex)
        {
            EventLogger.Error("Failed to drag mini widget window", ex, 3001, 0);
        }
    }
}
