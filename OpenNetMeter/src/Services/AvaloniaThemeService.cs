/*
 * Sets the given Avalonia application's requested theme variant to Dark when dark mode is enabled,
 * and to Light otherwise.
 */
namespace OpenNetMeter.Services;

using Avalonia.Styling;

public sealed class AvaloniaThemeService : IThemeService
{
    private readonly Avalonia.Application application;

    public AvaloniaThemeService(Avalonia.Application application)
    {
        this.application = application;
    }

    public void ApplyDarkMode(bool enabled)
    {
        application.RequestedThemeVariant = enabled ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}
