namespace OpenNetMeter.Services;

/// <summary>
/// interface for the theme switcher service.
/// </summary>
public interface IThemeService
{
    /// <summary>apply the given dark mode setting immediately.</summary>
    void ApplyDarkMode(bool enabled);
}
