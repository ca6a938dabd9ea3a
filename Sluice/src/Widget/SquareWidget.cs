/*
 * Lays out a 170 by 140 card as a vertical stack: a brand row, a download label, the download rate
 * in large type, a bar filled by the download fraction and an upload row. Update rewrites the two
 * rates and sets the bar.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Sluice.Widget;

/// <summary>
/// Download in large type over a bar that fills as it climbs, upload
/// small under it.
/// </summary>
internal sealed class SquareWidget : WidgetView
{
    readonly TextBlock _down;
    readonly TextBlock _up;
    readonly ProgressBar _bar;

    public SquareWidget()
    {
        _down = Text(24, "AccentTextFillColorPrimaryBrush", true);
        _up = Text(13);
        // Maximum 1 matches the 0 to 1 range of DownFraction, so the fraction is used as the value
        // directly; 0.4 fills 40%.
        _bar = new ProgressBar { Maximum = 1, MinHeight = 4, Foreground = Res("AccentFillColorDefaultBrush") };

        var brand = Stack(Orientation.Horizontal, 6,
            new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3),
                Background = Res("AccentFillColorDefaultBrush"), VerticalAlignment = VerticalAlignment.Center },
            Text(11, "TextFillColorPrimaryBrush", true)
            );
        ((TextBlock)brand.Children[1]).Text = "Sluice";

        var down = Text(11, "TextFillColorSecondaryBrush");
        down.Text = "↓ Download";
        var up = Text(11, "TextFillColorSecondaryBrush");
        up.Text = "↑ Upload";

        // A Grid without rows or columns puts both children in one cell, so the label sits left
        // and the right-aligned value shares its line.
        var upRow = new Grid();
        _up.HorizontalAlignment = HorizontalAlignment.Right;
        upRow.Children.Add(up);
        upRow.Children.Add(_up);

        Root = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            Child = Stack(Orientation.Vertical, 6, brand, down, _down, _bar, upRow)
        };
    }

    public override string Title => "Square";
    public override string Description => "Download big, with a fill bar";
    public override Size SizeDip => new(170, 140);

    public override void Update(WidgetSample s)
    {
        _down.Text = Rate(s.Down);
        _up.Text = Rate(s.Up);
        _bar.Value = s.DownFraction;
    }
}
