namespace OpenNetMeter.Services;

/// <summary>
/// interface for the tray icon service.
/// </summary>
public interface ITrayService
{
}
