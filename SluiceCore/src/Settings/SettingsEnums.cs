/*
 * Holds the choice lists for appearance settings: flyout background and sort order, header style,
 * theme, tray icon and its speed text size, and the widget's card and overall style.
 */
namespace Sluice.Core.Settings;

public enum FlyoutBackground
{
    SeeThrough,
    Mica,
    Solid,
}

public enum FlyoutSort
{
    Total,
    Download,
    Upload,
    Name,
}

public enum HeaderStyle
{
    Accent,
    Gradient,
    Subtle,
    Custom,
}

public enum ThemeChoice
{
    System,
    Light,
    Dark,
}

public enum TrayIconStyle
{
    Logo,
    Plain,
    Speed,
}

public enum TraySpeedSize
{
    Large,
    NumberAndUnit,
}

public enum WidgetCardStyle
{
    Theme,
    Transparent,
    Custom,
}

public enum WidgetStyle
{
    Round,
    Square,
    Graph,
    Pill,
    Gauge,
    Meter,
    TopApps,
    Minimal,
}
