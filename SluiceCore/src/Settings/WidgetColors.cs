/*
 * The desktop widget's chosen colours, read from the settings as one value so that a change can be
 * told by comparing two reads. A null colour means the theme's own.
 */
namespace Sluice.Core.Settings;

public sealed record WidgetColors(WidgetCardStyle CardStyle, string? Card, string? Text, string? Highlight)
{
    /// <summary>The card colour counts only under the Custom card style.</summary>
    public static WidgetColors From(SluiceSettings settings) => new(settings.WidgetCard,
        settings.WidgetCard == WidgetCardStyle.Custom ? settings.WidgetCardColor : null,
        settings.WidgetTextColor, settings.WidgetHighlightColor);
}
