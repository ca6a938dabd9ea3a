/*
 * Base for the widget designs: each subclass builds its element tree once in its constructor,
 * stores it in Root and refreshes only text and shapes in Update from a WidgetSample. CreateBody
 * wraps Root in a Border whose corners follow Shape and whose fill and stroke follow the current
 * card style. The static helpers give subclasses colour roles, text blocks, arcs and stacks. The
 * helpers map theme resource keys to the user's widget colours, which are read fresh from settings
 * on each call, so colours are fixed when an element is built. Create maps a chosen style to its
 * design.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sluice.Core.Settings;
using Sluice.Core.Traffic;
using Sluice.Services;
using Windows.Foundation;

namespace Sluice.Widget;

/// <summary>
/// One widget design, as something the panel can host.
///
/// A view knows its size, says how to redraw itself, and nothing else. Creating
/// the window, sizing it, placing it and draggin it belong to <see cref="WidgetWindow"/>
/// which is the same for all of them.
/// </summary>
public abstract class WidgetView
{
    public abstract string Title { get; }
    public abstract string Description { get; }

    /// <summary>The design size in DIPs, the window wraps it.</summary>
    public abstract Size SizeDip { get; }

    public abstract void Update(WidgetSample sample);

    /// <summary>The shape of the card the body is drawn on.</summary>
    public virtual WidgetShape Shape => WidgetShape.RoundedRect;

    /// <summary>The design as it is drawn on the card.</summary>
    public FrameworkElement Root { get; protected set; } = null!;

    /// <summary>The body the window shape is animated into.</summary>
    public Border CreateBody()
    {
        var size = SizeDip;
        var paint = Paint;
        var clear = new SolidColorBrush(Colors.Transparent);
        // Ellipse corners use half the width, so a 150 by 150 body becomes a circle. Pill corners
        // use half the height, so a 250 by 40 strip gets radius 20 and round ends. Transparent draws
        // nothing behind the design. Custom uses the card colour opaque and the text colour at alpha
        // 0x28, and either falls back to transparent if its hex does not parse. Any other card
        // style takes the theme brushes.
        return new Border
        {
            Width = size.Width,
            Height = size.Height,
            CornerRadius = Shape switch
            {
                WidgetShape.Ellipse => new CornerRadius(size.Width / 2),
                WidgetShape.Pill => new CornerRadius(size.Height / 2),
                _ => new CornerRadius(16)
            },
            Background = paint.CardStyle switch
            {
                WidgetCardStyle.Transparent => clear,
                WidgetCardStyle.Custom => Solid(paint.Card, 0xFF) ?? clear,
                _ => Res("SolidBackgroundFillColorBaseBrush")
            },
            BorderBrush = paint.CardStyle switch
            {
                WidgetCardStyle.Transparent => clear,
                WidgetCardStyle.Custom => Solid(paint.Text, 0x28) ?? clear,
                _ => Res("CardStrokeColorDefaultBrush")
            },
            BorderThickness = new Thickness(1),
            Child = Root
        };
    }

    /// <summary>
    /// Any style not listed, including the default, gets the Round design.
    /// </summary>
    public static WidgetView Create(WidgetStyle style) => style switch
    {
        WidgetStyle.Square => new SquareWidget(),
        WidgetStyle.Graph => new GraphWidget(),
        WidgetStyle.Pill => new PillWidget(),
        WidgetStyle.Gauge => new GaugeWidget(),
        WidgetStyle.Meter => new MeterWidget(),
        WidgetStyle.TopApps => new TopAppsWidget(),
        WidgetStyle.Minimal => new MinimalWidget(),
        _ => new RoundWidget()
    };

    /// <summary>
    /// The user's chosen colours for the desktop widget, copied into real
    /// WinUI brushes when a design is built. The design carries the
    /// resource key, so we know which role it was drawn for. Falls back
    /// to the theme resource.
    /// </summary>
    static WidgetColors Paint => WidgetColors.From(SluiceServices.Settings);

    /// <summary>
    /// The key names a colour role. Primary text is opaque, secondary text is alpha 200, tertiary
    /// text is 150, the track and fill roles are 70, and the accent roles use the highlight colour
    /// opaque.
    /// </summary>
    protected static Brush Res(string key)
    {
        var paint = Paint;
        var brush = key switch
        {
            "TextFillColorPrimaryBrush" => Solid(paint.Text, 0xFF),
            "TextFillColorSecondaryBrush" => Solid(paint.Text, 200),
            "TextFillColorTertiaryBrush" => Solid(paint.Text, 150),
            "ControlStrongStrokeColorDisabledBrush" or "ControlFillColorSecondaryBrush" => Solid(paint.Text, 70),
            "AccentFillColorDefaultBrush" or "AccentTextFillColorPrimaryBrush" => Solid(paint.Highlight, 0xFF),
            _ => null
        };
        // An unknown key or an unparsable hex gives null, so the theme resource is tried next and
        // gray is used if that is not a brush either.
        return brush
               ?? Theming.Resource(key) as Brush
               ?? new SolidColorBrush(Colors.Gray);
    }

    /// <summary>The widget colours as a real brush, keeping the role's own transparency.</summary>
    static SolidColorBrush? Solid(string hex, byte alpha)
    {
        // Returns null rather than a default colour so Res and CreateBody can fall back to the
        // theme or to transparent.
        return AccentPalettes.TryParse(hex, out var rgb)
            ? new SolidColorBrush(ColorHelper.FromArgb(alpha, rgb.R, rgb.G, rgb.B))
            : null;
    }

    /// <summary>
    /// The brush is passed as a role key and resolved through Res, so text follows the widget
    /// colours. Overlong text ends in an ellipsis.
    /// </summary>
    protected static TextBlock Text(double size, string brush = "TextFillColorPrimaryBrush", bool strong = false) =>
        new()
        {
            FontSize = size,
            Foreground = Res(brush),
            FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextLineBounds = TextLineBounds.Tight
        };

    protected static string Rate(double bytesPerSecond) => RateFormat.Format(bytesPerSecond);

    /// <summary>
    /// An arc from <paramref name="startDeg"/> around by <paramref name="sweepDeg"/>,
    /// with 0 at the right and going clockwise the way the screen does.
    /// </summary>
    protected static Geometry Arc(double cx, double cy, double r, double startDeg, double sweepDeg)
    {
        // Screen y grows downward, so rising angles run clockwise; with centre (75, 75) and r 66,
        // -90 degrees gives (75, 9), the top.
        Point At(double deg) => new(
            cx + r * Math.Cos(deg * Math.PI / 180),
            cy + r * Math.Sin(deg * Math.PI / 180));

        // A geometry with no sweep draws nothing, so a tiny one stands in for 0.
        sweepDeg = Math.Clamp(sweepDeg, 0.01, 359.99);

        // The sweep was clamped above to 359.99, so the end point never lands on the start point,
        // where an arc segment draws nothing.
        var figure = new PathFigure { StartPoint = At(startDeg), IsClosed = false };
        // The two points allow two arcs, so IsLargeArc picks the longer one past 180; a 270 sweep
        // from -90 ends at the left and needs it.
        figure.Segments.Add(new ArcSegment
        {
            Point = At(startDeg + sweepDeg),
            Size = new Size(r, r),
            IsLargeArc = sweepDeg > 180,
            SweepDirection = SweepDirection.Clockwise
        });

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Children are added in the order given, so the first sits at the top or the left and
    /// subclasses can index them by position.
    /// </summary>
    protected static StackPanel Stack(Orientation orientation = Orientation.Vertical, double spacing = 0,
        params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation, Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }
}
