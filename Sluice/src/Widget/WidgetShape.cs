/*
 * Lists the three outlines the desktop widget can take.
 */
namespace Sluice.Widget;

/// <summary>The desktop widget's shape.</summary>
public enum WidgetShape
{
    RoundedRect,
    Ellipse,
    Pill,
}
