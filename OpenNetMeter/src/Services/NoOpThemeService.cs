namespace OpenNetMeter.Services;

/// <summary>
/// No-op <see cref="IThemeService"/> for the cross-platform process, where the app does not
/// apply the theme itself.
/// </summary>
public sealed class NoOpThemeService : IThemeService
{
    /// <summary>
    /// Does nothing for either value of enabled.
    /// </summary>
    public void ApplyDarkMode(bool enabled)
    {
        // Intentionally empty; see the class comment.
    }
}
