/*
 * Keeps the page's controls in step with the shared widget service, and writes the user's choices
 * back to the service and the settings. On navigation it builds one preview card per style and one
 * button per opacity level, reads the current state in, then subscribes to the service's sample
 * and change events until the page unloads. Reading state in sets controls from code, so a loading
 * flag is raised meanwhile and every input handler returns early while it is set. Colour choices
 * go to the settings, are logged, and the widget is told to pick them up. The previews are rebuilt
 * when LoadState later finds the colours differ from those they were built with.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Core.Settings;
using Sluice.Services;
using Sluice.Widget;
using WinUI = Microsoft.UI;

namespace Sluice.Pages;

/// <summary>
/// The widget page. A strip of style previews (choosing one makes it the active layout), the
/// visibility, lock and stay-on-top switches with a position reset, the opacity levels, and the look.
/// </summary>
public sealed partial class WidgetPage : Page
{
    // One preview per style in the strip; the bodies are fed from the latest sample.
    private readonly List<(WidgetStyle Style, WidgetView View, Border Card)> _previews = [];
    /// <summary>
    /// The colours the preview cards were last built with; null until the first build. LoadState
    /// compares against it to spot a change of look.
    /// </summary>
    private WidgetColors? _builtWith;
    /// <summary>
    /// True while LoadState pushes values into the controls, so the Toggled, ValueChanged and
    /// SelectionChanged events those writes raise don't send the same values back to the service or
    /// the settings.
    /// </summary>
    private bool _loading;

    public WidgetPage()
    {
        InitializeComponent();

        // Drops the service subscriptions so the service stops calling into this page, and stops
        // feeding its previews, once the page leaves the tree.
        Unloaded += (_, _) =>
        {
            SluiceServices.Widget.Sampled -= OnSampled;
            SluiceServices.Widget.Changed -= LoadState;
        };
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        var widget = SluiceServices.Widget;

        // Previews must exist before LoadState runs, since it rings the active style's card.
        BuildPreviews();

        // One button per selectable opacity level, from the same list the tray menu reads.
        foreach (var (name, percent) in WidgetOpacityLevels.All)
        {
            // The percent rides in Tag as a boxed int; LoadState unboxes it to find the level that
            // matches the widget's opacity.
            var button = new Button { Content = $"{name} {percent} %", Tag = percent };
            button.Click += (_, _) => widget.SetOpacity(percent);
            Levels.Children.Add(button);
        }

        // State is read in once now; after that, the Changed subscription repeats it whenever the
        // service reports a change.
        LoadState();
        widget.Sampled += OnSampled;
        widget.Changed += LoadState;
    }

    /// <summary>
    /// Builds one preview per style into the strip, each in a card drawn with the colours in use.
    /// </summary>
    private void BuildPreviews()
    {
        // Recorded before building, so LoadState's comparison sees the look these cards are drawn
        // in.
        _builtWith = WidgetColors.From(Settings);

        // Both the list and the strip are cleared, so a rebuild replaces the cards rather than
        // appending a second set.
        _previews.Clear();
        Styles.Items.Clear();

        foreach (var style in System.Enum.GetValues<WidgetStyle>())
        {
            var view = WidgetView.Create(style);
            // Fills each body from the service's latest sample, so a fresh card isn't blank until
            // the next Sampled event.
            view.Update(SluiceServices.Widget.Latest);

            var card = Card(view);
            // The lambda captures this iteration's style, so each card chooses its own layout.
            card.Tapped += (_, _) => Choose(style);

            _previews.Add((style, view, card));
            Styles.Items.Add(card);
        }
    }

    /// <summary>Looks a theme resource up by its key.</summary>
    private static Brush Brush(string key) =>
        Application.Current.Resources.TryGetValue(key, out var value)
            ? (Brush)value
            : new SolidColorBrush(WinUI.Colors.Transparent);

    /// <summary>
    /// One style's preview: the widget body, centred above the style's title and description.
    /// </summary>
    private static Border Card(WidgetView view)
    {
        // A fixed 170-pixel body with the content centred keeps the titles on one line across the
        // strip, whatever each style's body measures.
        var body = new Grid { Height = 170 };
        var content = view.CreateBody();
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        body.Children.Add(content);

        var title = new TextBlock
        {
            Text = view.Title,
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
        };

        var description = new TextBlock
        {
            Text = view.Description,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = Brush("TextFillColorSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var column = new StackPanel { Spacing = 2 };
        column.Children.Add(body);
        // A 10-pixel spacer, on top of the panel's 2-pixel spacing, separates the body from the
        // text.
        column.Children.Add(new Border { Height = 10 });
        column.Children.Add(title);
        column.Children.Add(description);

        // A fixed 316 by 278 outer size keeps every card in the strip the same. The description is
        // capped at two lines with an ellipsis so it stays inside.
        return new Border
        {
            Width = 316,
            Height = 278,
            Padding = new Thickness(16, 14, 16, 14),
            CornerRadius = new CornerRadius(8),
            Background = Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            Child = column,
        };
    }

    /// <summary>
    /// Picking a style also shows a hidden widget, so the chosen layout is on screen. It then
    /// reloads state to move the accent ring to the new card.
    /// </summary>
    private void Choose(WidgetStyle style)
    {
        SluiceServices.Widget.SetStyle(style);
        if (!SluiceServices.Widget.Visible)
        {
            SluiceServices.Widget.SetVisible(true);
        }

        LoadState();
    }

    /// <summary>Shows the widget's current state: the active layout, the visibility, the lock, and the opacity.</summary>
    private void LoadState()
    {
        // Raised first and lowered only after LoadColours, so every control write below, including
        // the radio selections, is ignored by the handlers.
        _loading = true;

        var widget = SluiceServices.Widget;

        ShowWidget.IsOn = widget.Visible;
        LockWidget.IsOn = widget.Locked;
        StayOnTop.IsChecked = widget.StayOnTop;
        OpacitySlider.Value = widget.Opacity;
        OpacityText.Text = WidgetOpacityLevels.Describe(widget.Opacity);

        // Changed colours rebuild the previews in the new look.
        if (_builtWith is not null && WidgetColors.From(Settings) != _builtWith)
        {
            // The rebuild runs before the ring loop below, so the new cards get their stroke too.
            BuildPreviews();
        }

        // The active style's card rings itself in the accent; the rest keep a neutral stroke.
        foreach (var (style, _, card) in _previews)
        {
            var chosen = style == widget.Style;
            card.BorderBrush = Brush(chosen ? "AccentFillColorDefaultBrush" : "CardStrokeColorDefaultBrush");
            card.BorderThickness = new Thickness(chosen ? 2 : 1);
        }

        // The chosen opacity level wears the accent colour.
        foreach (var button in Levels.Children.OfType<Button>())
        {
            // A null style clears the local style and returns the button to the default look. For
            // example, a button tagged 60 wears the accent only while the opacity is 60.
            button.Style = (int)button.Tag == widget.Opacity
                ? (Style)Application.Current.Resources["AccentButtonStyle"]
                : null;
        }

        LoadColours();
        _loading = false;
    }

    private static SluiceSettings Settings => SluiceServices.Settings;

    /// <summary>Shows the colour options' state: the radios, the swatches, and the pickers.</summary>
    private void LoadColours()
    {
        var colours = WidgetColors.From(Settings);

        // Relies on the radio items Automatic, Transparent and Custom being in the same order as
        // the WidgetCardStyle values; OnCardChanged casts the index back the same way.
        CardOptions.SelectedIndex = (int)Settings.WidgetCard;
        // A null colour means automatic, index 0; any stored colour selects Custom, index 1.
        TextOptions.SelectedIndex = Settings.WidgetTextColor is null ? 0 : 1;
        HighlightOptions.SelectedIndex = Settings.WidgetHighlightColor is null ? 0 : 1;

        CardColourButton.Visibility = Settings.WidgetCard == WidgetCardStyle.Custom
            ? Visibility.Visible : Visibility.Collapsed;
        TextColourButton.Visibility = Settings.WidgetTextColor is null ? Visibility.Collapsed : Visibility.Visible;
        HighlightColourButton.Visibility = Settings.WidgetHighlightColor is null ? Visibility.Collapsed : Visibility.Visible;

        // The pickers seed with the colour in use, so a flyout opens on what the user has.
        var card = colours.Card ?? (Theming.IsDark ? "#202020" : "#F3F3F3");
        // Unset colours fall back to the theme: card #202020 dark or #F3F3F3 light, text white or
        // #1A1A1A, and highlight the palette shade at index 1 in dark or 4 in light.
        var text = colours.Text ?? (Theming.IsDark ? "#FFFFFF" : "#1A1A1A");
        var highlight = colours.Highlight ?? Theming.Palette.Shades[Theming.IsDark ? 1 : 4];

        CardPicker.Color = Theming.ToColor(card);
        TextPicker.Color = Theming.ToColor(text);
        HighlightPicker.Color = Theming.ToColor(highlight);

        CardSwatch.Background = new SolidColorBrush(Theming.ToColor(card));
        TextSwatch.Background = new SolidColorBrush(Theming.ToColor(text));
        HighlightSwatch.Background = new SolidColorBrush(Theming.ToColor(highlight));
    }

    /// <summary>
    /// Only red, green and blue go into the hex string; the pickers have alpha turned off.
    /// </summary>
    private static string Hex(Windows.UI.Color c) => AccentPalettes.ToHex((c.R, c.G, c.B));

    /// <summary>
    /// The shared tail of every colour handler: logs under Settings, then has the widget pick up
    /// the new colours.
    /// </summary>
    private void ColoursChanged(string logText)
    {
        SluiceServices.Log.Log("Settings", logText);
        SluiceServices.Widget.ColoursChanged();
    }

    /// <summary>Choosing a custom card seeds its colour from the theme when none is set yet.</summary>
    private void OnCardChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index means no radio is selected, which maps to no setting, so nothing is
        // written.
        if (_loading || CardOptions.SelectedIndex < 0)
        {
            return;
        }

        Settings.WidgetCard = (WidgetCardStyle)CardOptions.SelectedIndex;
        if (Settings.WidgetCard == WidgetCardStyle.Custom)
        {
            // The ??= keeps a colour chosen earlier, so only the first switch to Custom seeds the
            // theme's card colour.
            Settings.WidgetCardColor ??= Theming.IsDark ? "#202020" : "#F3F3F3";
        }

        ColoursChanged($"Widget card set to {CardOptions.SelectedItem}.");
    }

    private void OnCardColourClick(object sender, RoutedEventArgs e)
    {
        // Changing the picker alone writes nothing; only Apply stores the colour, and the flyout
        // is then closed by hand.
        Settings.WidgetCardColor = Hex(CardPicker.Color);
        CardFlyout.Hide();

        ColoursChanged($"Widget card colour set to {Settings.WidgetCardColor}.");
    }

    private void OnTextChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || TextOptions.SelectedIndex < 0)
        {
            return;
        }

        // Switching to Custom takes the picker's colour, which LoadColours seeded with the colour
        // in use, so the text looks the same until a new colour is applied.
        Settings.WidgetTextColor = TextOptions.SelectedIndex == 0 ? null : Hex(TextPicker.Color);

        ColoursChanged(Settings.WidgetTextColor is null
            ? "Widget text colour set to automatic."
            : $"Widget text colour set to {Settings.WidgetTextColor}.");
    }

    private void OnTextColourClick(object sender, RoutedEventArgs e)
    {
        Settings.WidgetTextColor = Hex(TextPicker.Color);
        TextFlyout.Hide();

        ColoursChanged($"Widget text colour set to {Settings.WidgetTextColor}.");
    }

    private void OnHighlightChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || HighlightOptions.SelectedIndex < 0)
        {
            return;
        }

        // Index 0 clears the colour so the accent is used. Custom takes the picker's seeded
        // colour, as the text option does.
        Settings.WidgetHighlightColor = HighlightOptions.SelectedIndex == 0 ? null : Hex(HighlightPicker.Color);

        ColoursChanged(Settings.WidgetHighlightColor is null
            ? "Widget highlight set to the accent colour."
            : $"Widget highlight colour set to {Settings.WidgetHighlightColor}.");
    }

    private void OnHighlightColourClick(object sender, RoutedEventArgs e)
    {
        Settings.WidgetHighlightColor = Hex(HighlightPicker.Color);
        HighlightFlyout.Hide();

        ColoursChanged($"Widget highlight colour set to {Settings.WidgetHighlightColor}.");
    }

    private void OnColoursResetClick(object sender, RoutedEventArgs e)
    {
        Settings.WidgetCard = WidgetCardStyle.Theme;
        // The chained assignment nulls all three colours, so each reverts to automatic. A later
        // switch to a Custom card then reseeds from the theme.
        Settings.WidgetCardColor = Settings.WidgetTextColor = Settings.WidgetHighlightColor = null;

        ColoursChanged("Widget colours set back to the theme.");
    }

    private void OnSampled(WidgetSample sample)
    {
        // Every preview, not only the active style's, shows the live sample.
        foreach (var (_, view, _) in _previews)
        {
            view.Update(sample);
        }
    }

    private void OnShowToggled(object sender, RoutedEventArgs e)
    {
        if (!_loading)
        {
            SluiceServices.Widget.SetVisible(ShowWidget.IsOn);
        }
    }

    private void OnOpacityChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // Rounds to an int; for example 57.6 becomes 58. Math.Round's default sends halves to
        // even, so 56.5 gives 56.
        SluiceServices.Widget.SetOpacity((int)System.Math.Round(e.NewValue));
    }

    private void OnLockToggled(object sender, RoutedEventArgs e)
    {
        if (!_loading)
        {
            SluiceServices.Widget.SetLocked(LockWidget.IsOn);
        }
    }

    private void OnStayOnTopChanged(object sender, RoutedEventArgs e)
    {
        if (!_loading)
        {
            // A null IsChecked, the indeterminate state, counts as off.
            SluiceServices.Widget.SetStayOnTop(StayOnTop.IsChecked ?? false);
        }
    }

    /// <summary>
    /// Needs no loading guard, since LoadState never raises a click.
    /// </summary>
    private void OnResetClick(object sender, RoutedEventArgs e) => SluiceServices.Widget.ResetPosition();
}
