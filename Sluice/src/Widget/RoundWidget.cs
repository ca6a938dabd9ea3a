/*
 * Draws a 150 DIP circle: a faint full ring as the track, an accent arc over it whose sweep
 * follows the download fraction, and a centred label with both rates. The constructor builds the
 * tree once, and Update only swaps the arc geometry and the two texts.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.Foundation;

namespace Sluice.Widget;

/// <summary>
/// A ring that fills with download, with both rates inside it.
/// </summary>
internal sealed class RoundWidget : WidgetView
{
    readonly Path _ring;
    readonly TextBlock _down;
    readonly TextBlock _up;

    public RoundWidget()
    {
        _ring = new Path
        {
            Stroke = Res("AccentFillColorDefaultBrush"),
            StrokeThickness = 8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        _down = Text(22, "AccentTextFillColorPrimaryBrush", true);
        _up = Text(13, "TextFillColorSecondaryBrush");

        var ring = new Grid { Width = 150, Height = 150 };
        ring.Children.Add(new Ellipse { Margin = new Thickness(9), Stroke = Res("ControlStrongStrokeColorDisabledBrush"), StrokeThickness = 8, Opacity = .5 });
        ring.Children.Add(_ring);

        var arrow = Text(11, "TextFillColorSecondaryBrush");
        arrow.Text = "↓ download";

        var label = Stack(Orientation.Vertical, 4, arrow, _down, _up);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        _down.HorizontalAlignment = _up.HorizontalAlignment = arrow.HorizontalAlignment = HorizontalAlignment.Center;

        ring.Children.Add(label);
        Root = ring;
    }

    public override string Title => "Round";
    public override string Description => "A ring that fills to your line speed";
    public override Size SizeDip => new(150, 150);
    public override WidgetShape Shape => WidgetShape.Ellipse;

    public override void Update(WidgetSample s)
    {
        // The centre is the middle of the 150 grid and the arc starts at the top; a DownFraction
        // of 0.25 sweeps 90 degrees to the right-hand side.
        _ring.Data = Arc(75, 75, 66, -90, 360 * s.DownFraction);
        // Arc never draws less than a 0.01 degree sweep, and the round caps would leave a dot at
        // the top with no traffic, so the arc is hidden below 0.3%.
        _ring.Visibility = s.DownFraction > .003 ? Visibility.Visible : Visibility.Collapsed;
        _down.Text = Rate(s.Down);
        _up.Text = "↑ " + Rate(s.Up);
    }
}
