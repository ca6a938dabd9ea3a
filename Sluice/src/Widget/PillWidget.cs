/*
 * Draws a 250 by 40 pill-shaped strip holding a dot, the download rate and the upload rate in one
 * centred row. Update only rewrites the two texts and uses neither scale nor history.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Sluice.Widget;

/// <summary>
/// A slim strip for a screen edge: a dot and both rates in a row.
/// </summary>
internal sealed class PillWidget : WidgetView
{
    /// <summary>
    /// Field initialisers run before the constructor body, so both text blocks exist when the row
    /// is built.
    /// </summary>
    readonly TextBlock _down = Text(14, "AccentTextFillColorPrimaryBrush", true);
    readonly TextBlock _up = Text(13, "TextFillColorSecondaryBrush");

    public PillWidget()
    {
        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = Res("AccentFillColorDefaultBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var row = Stack(Orientation.Horizontal, 12, dot, _down, _up);
        row.VerticalAlignment = VerticalAlignment.Center;
        row.HorizontalAlignment = HorizontalAlignment.Center;

        // The Grid fills the body, and the row's centre alignment keeps it in the middle of the
        // strip.
        Root = new Grid
        {
            Children =
            {
                row
            }
        };
    }

    public override string Title => "Pill";
    public override string Description => "A slim strip for a screen edge";
    public override Size SizeDip => new(250, 40);
    public override WidgetShape Shape => WidgetShape.Pill;

    public override void Update(WidgetSample s)
    {
        _down.Text = "↓ " + Rate(s.Down);
        _up.Text = "↑ " + Rate(s.Up);
    }
}
