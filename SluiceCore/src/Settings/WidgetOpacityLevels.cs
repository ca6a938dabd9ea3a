/*
 * Names a fixed set of widget opacity percentages and clamps any value into 25–100. Values below
 * Ghost's 40 are therefore allowed but unnamed.
 */
namespace Sluice.Core.Settings;

/// <summary>The opacity choices the preferences page offers for the widget. Ghost is the thinnest named one.</summary>
public static class WidgetOpacityLevels
{
    /// <summary>The thinnest the widget will go.</summary>
    public const int Minimum = 25;

    /// <summary>The named levels, from solid to thinnest.</summary>
    public static readonly IReadOnlyList<(string Name, int Percent)> All =
    [
        ("Solid", 100),
        ("Light", 85),
        ("Medium", 70),
        ("Glass", 55),
        ("Ghost", 40),
    ];

    /// <summary>The value, kept inside the range the widget can show.</summary>
    public static int Clamp(int percent) => Math.Clamp(percent, Minimum, 100);

    /// <summary>"Light (85 %)", or just "85 %" for a value between the named ones.</summary>
    public static string Describe(int percent)
    {
        // FirstOrDefault on this tuple list yields (null, 0) when nothing matches, so a null Name
        // marks an unnamed value. For example, 60 gives "60 %" and 70 gives "Medium (70 %)".
        var level = All.FirstOrDefault(l => l.Percent == percent);
        return level.Name is null ? $"{percent} %" : $"{level.Name} ({percent} %)";
    }
}
