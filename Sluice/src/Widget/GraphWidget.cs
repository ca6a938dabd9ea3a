/*
 * Plots at most the latest 90 history entries as two polylines on a 260 by 70 canvas, with one
 * vertical scale taken from the largest download or upload value in that window. Each Update
 * rebuilds both point lists and rewrites the two rate texts.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Sluice.Widget;

/// <summary>
/// The last 90 seconds as two lines on a shared scale, so you can tell a
/// long steady download from one that is all bursts.
/// </summary>
internal sealed class GraphWidget : WidgetView
{
    const int Samples = 90;

    readonly TextBlock _down;
    readonly TextBlock _up;
    readonly Polyline _downLine;
    readonly Polyline _upLine;
    readonly Microsoft.UI.Xaml.Controls.Canvas _canvas;

    public GraphWidget()
    {
        _down = Text(13, "AccentTextFillColorPrimaryBrush", true);
        _up = Text(12, "TextFillColorSecondaryBrush");

        _downLine = new Polyline { Stroke = Res("AccentFillColorDefaultBrush"), StrokeThickness = 2 };
        _upLine = new Polyline { Stroke = Res("TextFillColorTertiaryBrush"), StrokeThickness = 1.5 };

        _canvas = new Microsoft.UI.Xaml.Controls.Canvas { Width = 260, Height = 70 };
        // Upload goes in first so the download line is drawn over it where they cross.
        _canvas.Children.Add(_upLine);
        _canvas.Children.Add(_downLine);

        Root = new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            Child = Stack(Orientation.Vertical, 8,
                Stack(Orientation.Horizontal, 12, _down, _up),
                _canvas)
        };
    }

    public override string Title => "Graph";
    public override string Description => "The last 90 seconds as a live chart";
    public override Size SizeDip => new(280, 112);

    public override void Update(WidgetSample s)
    {
        _down.Text = "↓ " + Rate(s.Down);
        _up.Text = "↑ " + Rate(s.Up);

        var history = s.History.TakeLast(Samples).ToList();
        // Max would throw on an empty sequence; returning keeps whatever lines were drawn before.
        if (history.Count == 0) return;

        // The 1024 floor stops near-idle traffic from being stretched to full height; a 500 bytes
        // per second peak still scales against 1024.
        var max = Math.Max(1024, history.Max(h => Math.Max(h.Down, h.Up)));
        // 90 points have 89 gaps, so the step is 260 / 89 ≈ 2.92 and the last point lands at x
        // 260.
        var step = _canvas.Width / (Samples - 1);
        // While there are still fewer than <see cref="Samples"/> measurements, we pin to the right-hand side of the canvas so as not to leave a gap.
        var offset = Samples - history.Count;

        // A zero value sits at y 69 and the peak at y 1; half the peak gives 69 - 0.5 * 68 = 35.
        // With 30 entries the offset is 60, so x runs from about 175 to 260.
        PointCollection Line(Func<(double Down, double Up), double> pick) =>
            [.. history.Select((h, i) =>
                    new Point((offset + i) * step, _canvas.Height - 1 - pick(h) / max * (_canvas.Height - 2)))];

        _downLine.Points = Line(h => h.Down);
        _upLine.Points = Line(h => h.Up);
    }
}
