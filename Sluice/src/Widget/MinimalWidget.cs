/*
 * Shows only the download and upload rates as two stacked lines, centred vertically in a 160 by 60
 * widget with side padding. Update rewrites both texts for each sample.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sluice.Widget;

// The bare numbers, which reads best over a busy picture.
sealed class MinimalWidget : WidgetView
{
    readonly TextBlock _down = Text(18, "AccentTextFillColorPrimaryBrush", strong: true);
    readonly TextBlock _up = Text(13, "TextFillColorSecondaryBrush");

    public MinimalWidget()
    {
        var numbers = Stack(Orientation.Vertical, 5, _down, _up);
        numbers.VerticalAlignment = VerticalAlignment.Center;
        Root = new Border
        {
            Padding = new Thickness(14, 0, 14, 0),
            Child = numbers,
        };
    }

    public override string Title => "Minimal";
    public override string Description => "Just the numbers, best see-through";
    public override Windows.Foundation.Size SizeDip => new(160, 60);

    public override void Update(WidgetSample s)
    {
        // No fraction of the sample is read, so this style shows no scale.
        _down.Text = "↓ " + Rate(s.Down);
        _up.Text = "↑ " + Rate(s.Up);
    }
}
