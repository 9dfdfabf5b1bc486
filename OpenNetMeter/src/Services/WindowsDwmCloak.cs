/*
 * Wraps dwmapi's DwmSetWindowAttribute and DwmGetWindowAttribute to cloak or uncloak a native
 * window, or to read whether the application itself cloaked it. Both methods return false instead
 * of throwing when not on Windows, for a zero handle, when the DLL or entry point cannot be found,
 * or when DWM returns a non-zero HRESULT.
 */
using System.Runtime.InteropServices;

namespace OpenNetMeter.Services;

/// <summary>
/// Sets and queries DWM cloaking of a native window.
/// </summary>
internal static class WindowsDwmCloak
{
    private const int DwmwaCloak = 13;
    private const int DwmwaCloaked = 14;
    private const int DwmCloakedApp = 1;

    public static bool TrySetCloaked(nint hwnd, bool cloaked)
    {
        if (!OperatingSystem.IsWindows() || hwnd == nint.Zero)
            return false;

        try
        {
            int value = cloaked ? 1 : 0;
            // A zero HRESULT means success, so true reports that the call succeeded, not that the
            // window's state changed.
            return DwmSetWindowAttribute(hwnd, DwmwaCloak, ref value, sizeof(int)) == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    public static bool IsCloakedByApp(nint hwnd)
    {
        if (!OperatingSystem.IsWindows() || hwnd == nint.Zero)
            return false;

        try
        {
            if (DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, sizeof(int)) != 0)
                return false;

            // DWM reports cloaking as a bit mask, so only the app bit counts here. Cloaking from
            // any other source sets other bits and yields false.
            return (cloaked & DwmCloakedApp) != 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int valueSize);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int valueSize);
}
