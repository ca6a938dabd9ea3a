/*
 * Draws a half-circle download gauge on a 200 by 108 canvas, with the download and upload text
 * centred below it. The constructor builds the track, value arc, needle and hub once. Update only
 * swaps the value arc's geometry, moves the needle tip and rewrites the two texts.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Sluice.Widget;

// A speedometer: a 180 degree arc for download with a needle pointing at the
// current rate, upload alongside.
sealed class GaugeWidget : WidgetView
{
    /// <summary>
    /// Its geometry is replaced on each Update using the track's centre and radius, so it lies
    /// exactly over the track.
    /// </summary>
    readonly Path _value;
    readonly Line _needle;
    readonly TextBlock _down, _up;

    public GaugeWidget()
    {
        _value = new Path
        {
            Stroke = Res("AccentFillColorDefaultBrush"),
            StrokeThickness = 10,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        _needle = new Line
        {
            Stroke = Res("TextFillColorPrimaryBrush"),
            StrokeThickness = 3,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            X1 = 100,
            Y1 = 100,
        };
        _down = Text(18, "AccentTextFillColorPrimaryBrush", strong: true);
        _up = Text(12, "TextFillColorSecondaryBrush");

        var arc = new Canvas { Width = 200, Height = 108 };
        // Children draw in insertion order: the track at the back, then the value arc and the
        // needle, with the hub on top.
        arc.Children.Add(new Path
        {
            Data = Arc(100, 100, 80, 180, 180),
            Stroke = Res("ControlStrongStrokeColorDisabledBrush"),
            StrokeThickness = 10,
            Opacity = 0.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        });
        arc.Children.Add(_value);
        arc.Children.Add(_needle);
        // A margin of 94 plus half of the 12 size puts the hub's centre on the needle pivot at
        // (100, 100).
        arc.Children.Add(new Ellipse
        {
            Width = 12,
            Height = 12,
            Fill = Res("TextFillColorPrimaryBrush"),
            Margin = new Thickness(94, 94, 0, 0),
        });

        var numbers = Stack(Orientation.Horizontal, 12, _down, _up);
        numbers.HorizontalAlignment = HorizontalAlignment.Center;
        Root = new Border
        {
            Padding = new Thickness(0, 10, 0, 6),
            Child = Stack(Orientation.Vertical, 2, arc, numbers),
        };
    }

    public override string Title => "Gauge";
    public override string Description => "A speedometer needle for download";
    public override Windows.Foundation.Size SizeDip => new(200, 150);

    public override void Update(WidgetSample s)
    {
        _value.Data = Arc(100, 100, 80, 180, 180 * s.DownFraction);
        // Below 0.3% of full scale the value arc is collapsed, which leaves only the track and the
        // needle.
        _value.Visibility = s.DownFraction > 0.003 ? Visibility.Visible : Visibility.Collapsed;

        // The arc starts on the left and sweeps up over the top.
        double angle = (180 + 180 * s.DownFraction) * Math.PI / 180;
        // The needle is 62 long, inside the arc radius of 80. A fraction of 0 gives 180 degrees
        // and a tip at (38, 100). A fraction of 0.5 gives (100, 38), straight up because y grows
        // downward. A fraction of 1 gives (162, 100).
        _needle.X2 = 100 + 62 * Math.Cos(angle);
        _needle.Y2 = 100 + 62 * Math.Sin(angle);
        _down.Text = "↓ " + Rate(s.Down);
        _up.Text = "↑ " + Rate(s.Up);
    }
}
