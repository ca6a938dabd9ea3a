/*
 * Lists the download and upload totals above three fixed rows, each with an app name and that
 * app's download rate. The rows are built once and reused, and each Update refills them from the
 * sample's TopApps list.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sluice.Widget;

// The three busiest apps right now, with the two totals above them.
sealed class TopAppsWidget : WidgetView
{
    readonly TextBlock _totals = Text(12, "AccentTextFillColorPrimaryBrush", strong: true);

    /// <summary>
    /// Exactly three row pairs are created up front. Update writes into these and never adds or
    /// removes rows.
    /// </summary>
    readonly (TextBlock App, TextBlock Rate)[] _rows =
        Enumerable.Range(0, 3).Select(_ => (Text(12, "TextFillColorPrimaryBrush"),
            Text(12, "TextFillColorSecondaryBrush"))).ToArray();

    public TopAppsWidget()
    {
        var rows = Stack(Orientation.Vertical, 7, _totals);
        foreach (var (app, rate) in _rows)
        {
            var row = new Grid { ColumnSpacing = 8 };
            // The name column takes the width that is left, and the rate column on the right sizes
            // to its text.
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(rate, 1);
            row.Children.Add(app);
            row.Children.Add(rate);
            rows.Children.Add(row);
        }

        Root = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            Child = rows,
        };
    }

    public override string Title => "Top apps";
    public override string Description => "The three busiest apps right now";
    public override Windows.Foundation.Size SizeDip => new(250, 120);

    public override void Update(WidgetSample s)
    {
        _totals.Text = "↓ " + Rate(s.Down) + "   ↑ " + Rate(s.Up);
        for (var i = 0; i < _rows.Length; i++)
        {
            // With fewer than three apps, the spare rows are blanked. Apps after the third are not
            // shown.
            bool has = i < s.TopApps.Count;
            _rows[i].App.Text = has ? s.TopApps[i].Name : "";
            _rows[i].Rate.Text = has ? "↓ " + Rate(s.TopApps[i].Down) : "";
        }
    }
}
