/// <summary>
/// Speed scale choices: Auto, or a fixed kilo, mega or giga unit.
/// </summary>
public enum SpeedMagnitude
{
    Auto,
    Kilo,
    Mega,
    Giga
}
