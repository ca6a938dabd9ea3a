/*
 * Loads an .ico file through user32 as a native icon handle at the system-DPI small-icon size, and
 * destroys such handles later. LoadSmall asks SmallSize for the side, and each handle it returns
 * goes back through Destroy.
 */
using System;
using System.Runtime.InteropServices;

namespace Sluice.Native;

/// <summary>
/// Loads .ico files as the icons Windows draws, sized for the ways they are shown.
/// </summary>
internal static class IconLoader
{
    // GetSystemMetricsForDpi index; GetSystemMetrics ignores DPI awareness, so this gives the
    // small icon size at the system's DPI.
    private const int SmCxSmIcon = 49;

    /// <summary>
    /// Asks LoadImage for an icon rather than a bitmap or a cursor.
    /// </summary>
    private const uint ImageIcon = 1;

    /// <summary>
    /// Makes LoadImage read the name as a file path, which is why the instance passed is zero.
    /// </summary>
    private const uint LrLoadFromFile = 0x00000010;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, string name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetricsForDpi(int index, uint dpi);

    /// <summary>
    /// Loads an .ico file, letting it pick the closest of its own images at the small icon size.
    /// The caller destroys it when done.
    /// </summary>
    public static nint LoadSmall(string path)
    {
        var size = SmallSize();
        // LoadImage returns zero when the file can't be loaded.
        return LoadImage(nint.Zero, path, ImageIcon, size, size, LrLoadFromFile);
    }

    /// <summary>The side of a small icon at the system's scale.</summary>
    public static int SmallSize() => GetSystemMetricsForDpi(SmCxSmIcon, GetDpiForSystem());

    /// <summary>Destroys an icon <see cref="LoadSmall(string)"/> made.</summary>
    public static void Destroy(nint icon)
    {
        // Skipping zero lets callers pass the result of a failed load here.
        if (icon != nint.Zero)
        {
            DestroyIcon(icon);
        }
    }
}
