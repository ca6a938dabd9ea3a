/*
 * Shows download and upload as two bars anchored at the bottom of 28 by 96 tracks, with an arrow
 * and the rate under each column. The constructor builds both columns once through a local helper.
 * Update sets only the bar heights and the rate texts.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sluice.Widget;

// Two level bars side by side, one for download and one for upload.
sealed class MeterWidget : WidgetView
{
    const double BarHeight = 96;
    readonly Border _downBar = new()
    {
        Width = 28,
        CornerRadius = new CornerRadius(5),
        Background = Res("AccentFillColorDefaultBrush"),
        VerticalAlignment = VerticalAlignment.Bottom,
    };
    readonly Border _upBar = new()
    {
        Width = 28,
        CornerRadius = new CornerRadius(5),
        Background = Res("TextFillColorTertiaryBrush"),
        VerticalAlignment = VerticalAlignment.Bottom,
    };
    readonly TextBlock _down = Text(11, "AccentTextFillColorPrimaryBrush", strong: true);
    readonly TextBlock _up = Text(11, "TextFillColorSecondaryBrush");

    public MeterWidget()
    {
        // Builds one column. The backdrop border has no size, so it stretches to fill the track
        // grid, and the bar, added after it, draws on top and grows up from the bottom.
        StackPanel Column(Border bar, TextBlock value, string arrow)
        {
            var track = new Grid { Width = 28, Height = BarHeight };
            track.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(5),
                Background = Res("ControlFillColorSecondaryBrush"),
            });
            track.Children.Add(bar);
            var label = Text(12, "TextFillColorSecondaryBrush");
            label.Text = arrow;
            // The chained assignment centres both the arrow label and the rate text.
            label.HorizontalAlignment = value.HorizontalAlignment = HorizontalAlignment.Center;
            var column = Stack(Orientation.Vertical, 4, track, label, value);
            column.Width = 52;
            return column;
        }

        var bars = Stack(Orientation.Horizontal, 2,
            Column(_downBar, _down, "↓"), Column(_upBar, _up, "↑"));
        bars.HorizontalAlignment = HorizontalAlignment.Center;
        bars.VerticalAlignment = VerticalAlignment.Center;

        var root = new Grid();
        root.Children.Add(bars);
        Root = root;
    }

    public override string Title => "Meter";
    public override string Description => "Two level bars, download and upload";
    public override Windows.Foundation.Size SizeDip => new(120, 160);

    public override void Update(WidgetSample s)
    {
        // The height scales the fraction against the 96-unit track, so 0.25 gives 24. It never
        // drops below 3, so an idle bar still shows a stub.
        _downBar.Height = Math.Max(3, BarHeight * s.DownFraction);
        _upBar.Height = Math.Max(3, BarHeight * s.UpFraction);
        _down.Text = Rate(s.Down);
        _up.Text = Rate(s.Up);
    }
}
