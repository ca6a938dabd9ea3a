/*
 * Shows and edits the appearance settings held in SluiceServices.Settings. Load copies the saved
 * values and the live theme palette into the controls. It sets _loading while doing so, so the
 * change handlers it triggers do nothing. Each handler then writes one user choice to Settings and
 * calls Save, which logs it, signals the change and reapplies theming. Load runs at construction
 * and on every Theming.Changed event until the page unloads. That is also the only way the
 * hidden-app list, swatches and preview are rebuilt after a save.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Sluice.Core.Rules;
using Sluice.Core.Settings;
using Sluice.Core.Traffic;
using Sluice.Services;
using Windows.UI.ViewManagement;

namespace Sluice.Pages;

public sealed partial class AppearancePage : Page
{
    /// <summary>
    /// True while Load sets controls from code; handlers return early on it so programmatic
    /// selection never writes back or saves.
    /// </summary>
    private bool _loading;

    public AppearancePage()
    {
        InitializeComponent();

        // Removed again on Unloaded, so the theming service stops calling Load on a page no longer
        // shown and does not keep it alive.
        Services.Theming.Changed += Load;
        Unloaded += (_, _) => Services.Theming.Changed -= Load;
        Load();
    }

    private static SluiceSettings Settings => SluiceServices.Settings;

    /// <summary>Fill every control and box from saved settings and the live theme.</summary>
    private void Load()
    {
        _loading = true;

        // These index casts assume each enum's values count up from zero in the same order as the
        // items in the markup, e.g. the third Theme item, Dark, must be value 2.
        ThemeOptions.SelectedIndex = (int)Settings.Theme;
        HeaderOptions.SelectedIndex = (int)Settings.HeaderStyle;
        HeaderColourButton.Visibility = Settings.HeaderStyle == HeaderStyle.Custom
            ? Visibility.Visible
            : Visibility.Collapsed;

        var palette = Services.Theming.Palette;
        AccentPicker.Color = Services.Theming.ToColor(palette.Base);
        // A null HeaderColor falls back to the palette's fifth shade, the same value
        // OnHeaderChanged stores when Custom is first chosen.
        HeaderPicker.Color = Services.Theming.ToColor(Settings.HeaderColor ?? palette.Shades[4]);

        // Three cases: a saved "Windows" gives fixed text; a palette whose name matches a built-in
        // one shows that name; otherwise "Custom " plus the base hex.
        AccentName.Text = Settings.Accent == "Windows"
            ? "Using the Windows accent colour"
            : AccentPalettes.All.Any(p => p.Name == palette.Name)
                ? palette.Name
                : "Custom " + palette.Base;

        UnitOptions.SelectedIndex = (int)Settings.RateUnit;

        // Items are added only once, since Load reruns on every theme change and would otherwise
        // append duplicates.
        if (CountOptions.Items.Count == 0)
        {
            foreach (var count in FlyoutAppCounts.All)
                CountOptions.Items.Add(count);
        }
        // SelectedItem must equal a listed count, so the saved number goes through Clamp first; a
        // value not in the list would leave nothing selected.
        CountOptions.SelectedItem = FlyoutAppCounts.Clamp(Settings.FlyoutAppCount);

        SortOptions.SelectedIndex = (int)Settings.FlyoutSort;
        CompactSwitch.IsOn = Settings.CompactRows;
        BackgroundOptions.SelectedIndex = (int)Settings.FlyoutBackground;
        TrayOptions.SelectedIndex = (int)Settings.TrayIconStyle;
        SpeedSizeOptions.SelectedIndex = (int)Settings.TraySpeedSize;
        SpeedSizePanel.Visibility = Settings.TrayIconStyle == TrayIconStyle.Speed
            ? Visibility.Visible
            : Visibility.Collapsed;

        LoadHidden();

        var header = Services.Theming.Header();
        PreviewHeader.Background = header.Background;
        PreviewHeader.RequestedTheme = header.Theme;

        // Rebuilt each time so the border and check mark move to the chosen accent and the border
        // colour follows ActualTheme.
        Swatches.Children.Clear();
        foreach (var option in AccentPalettes.All)
            Swatches.Children.Add(Swatch(option.Name, option.Base, option.Name));
        // This swatch saves the key "Windows" rather than a hex, which is what the AccentName
        // check above tests for.
        Swatches.Children.Add(Swatch("Windows", WindowsAccent(), "Windows accent colour"));

        _loading = false;
    }

    /// <summary>
    /// Builds a round 36-pixel button painted with hex. accent is the value saved on click, and
    /// name is its tooltip, automation name and log text. The match against Settings.Accent ignores
    /// case, so a saved "teal" still marks the Teal swatch.
    /// </summary>
    private Button Swatch(string accent, string hex, string name)
    {
        var chosen = string.Equals(Settings.Accent, accent, StringComparison.OrdinalIgnoreCase);
        var brush  = new Microsoft.UI.Xaml.Media.SolidColorBrush(Services.Theming.ToColor(hex));
        // The check mark is black on light colours and white otherwise, including when hex does
        // not parse.
        var check  = AccentPalettes.TryParse(hex, out var rgb) && AccentPalettes.IsLight(rgb)
            ? Microsoft.UI.Colors.Black
            : Microsoft.UI.Colors.White;

        var swatch = new Button
        {
            Width      = 36,
            Height     = 36,
            Padding    = new Thickness(0),
            CornerRadius = new CornerRadius(18),
            Background   = brush,
            BorderThickness = new Thickness(chosen ? 3 : 0),
            BorderBrush     = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                ActualTheme == ElementTheme.Dark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black),
            Content = chosen
                ? new FontIcon { Glyph = "\uE73E", FontSize = 14, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(check) }
                : null,
        };
        // Overriding the hover and pressed brushes keeps the swatch its own colour instead of the
        // default button background.
        swatch.Resources["ButtonBackgroundPointerOver"] = brush;
        swatch.Resources["ButtonBackgroundPressed"]     = brush;
        ToolTipService.SetToolTip(swatch, name);
        AutomationProperties.SetName(swatch, name);
        swatch.Click += (_, _) => SetAccent(accent, name);
        return swatch;
    }

    private static string WindowsAccent()
    {
        // Read fresh on each Load, so the swatch shows the system accent as it was when Load last
        // ran.
        var color = new UISettings().GetColorValue(UIColorType.Accent);
        return AccentPalettes.ToHex((color.R, color.G, color.B));
    }

    private void SetAccent(string accent, string name)
    {
        Settings.Accent = accent;
        Save($"Accent colour set to {name}.");
    }

    private void OnCustomAccentClick(object sender, RoutedEventArgs e)
    {
        // The picked colour's hex, alpha dropped, serves as both the saved accent and its name in
        // the log.
        var c = AccentPicker.Color;
        var hex = AccentPalettes.ToHex((c.R, c.G, c.B));
        AccentFlyout.Hide();
        SetAccent(hex, hex);
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index means nothing is selected; casting it would store an undefined enum
        // value. The other selection handlers use the same check.
        if (_loading || ThemeOptions.SelectedIndex < 0) return;
        Settings.Theme = (ThemeChoice)ThemeOptions.SelectedIndex;
        Save($"Theme set to {ThemeOptions.SelectedItem}.");
    }

    private void OnHeaderChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || HeaderOptions.SelectedIndex < 0) return;
        Settings.HeaderStyle = (HeaderStyle)HeaderOptions.SelectedIndex;
        // ??= keeps an earlier custom colour when the user leaves Custom and comes back.
        if (Settings.HeaderStyle == HeaderStyle.Custom)
            Settings.HeaderColor ??= Services.Theming.Palette.Shades[4];
        Save($"Header bar set to {HeaderOptions.SelectedItem}.");
    }

    private void OnHeaderColourClick(object sender, RoutedEventArgs e)
    {
        // Runs only from the Apply button, so it needs no _loading check.
        var c = HeaderPicker.Color;
        Settings.HeaderColor = AccentPalettes.ToHex((c.R, c.G, c.B));
        HeaderFlyout.Hide();
        Save($"Header bar colour set to {Settings.HeaderColor}.");
    }

    private void LoadHidden()
    {
        HiddenList.Children.Clear();
        foreach (var app in Settings.HiddenApps.ToList())
        {
            var show = new Button { Content = "Show" };
            show.Click += (_, _) =>
            {
                // Removes every entry with this key, duplicates included; the row itself stays
                // until Load rebuilds the list.
                Settings.HiddenApps.RemoveAll(c => c.Key == app.Key);
                Save($"{app.DisplayName} is listed in the flyout again.");
            };

            var row = new Grid { ColumnSpacing = 12, MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Left };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = app.DisplayName,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(show, 1);
            row.Children.Add(show);
            HiddenList.Children.Add(row);
        }

        // The placeholder replaces an otherwise empty panel.
        if (Settings.HiddenApps.Count == 0)
        {
            HiddenList.Children.Add(new TextBlock
            {
                Text = "None hidden.",
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
            });
        }
        // Show all appears only for two or more hidden apps; a single one already has its own Show
        // button.
        ShowAllButton.Visibility = Settings.HiddenApps.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnShowAllClick(object sender, RoutedEventArgs e)
    {
        Settings.HiddenApps.Clear();
        Save("Every hidden app is listed in the flyout again.");
    }

    private void OnUnitChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || UnitOptions.SelectedIndex < 0) return;
        Settings.RateUnit = (RateUnit)UnitOptions.SelectedIndex;
        Save(Settings.RateUnit == RateUnit.Bits ? "Speeds shown in bits (Mbps)." : "Speeds shown in bytes (MB/s).");
    }

    private void OnCountChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern match turns away a null selection as well as any item that is not an int.
        if (_loading || CountOptions.SelectedItem is not int count) return;
        Settings.FlyoutAppCount = count;
        Save($"The flyout lists {count} apps.");
    }

    private void OnSortChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || SortOptions.SelectedIndex < 0) return;
        Settings.FlyoutSort = (FlyoutSort)SortOptions.SelectedIndex;
        Save($"Flyout sorted by {SortOptions.SelectedItem}.");
    }

    private void OnCompactToggled(object sender, RoutedEventArgs e)
    {
        // Toggled also fires when Load sets IsOn; comparing with the saved value skips a save that
        // would change nothing.
        if (_loading || CompactSwitch.IsOn == Settings.CompactRows) return;
        Settings.CompactRows = CompactSwitch.IsOn;
        Save(Settings.CompactRows ? "Flyout rows set to compact." : "Flyout rows set to normal size.");
    }

    private void OnBackgroundChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || BackgroundOptions.SelectedIndex < 0) return;
        Settings.FlyoutBackground = (FlyoutBackground)BackgroundOptions.SelectedIndex;
        Save($"Flyout background set to {BackgroundOptions.SelectedItem}.");
    }

    private void OnTrayChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || TrayOptions.SelectedIndex < 0) return;
        Settings.TrayIconStyle = (TrayIconStyle)TrayOptions.SelectedIndex;
        Save($"Tray icon set to {TrayOptions.SelectedItem}.");
    }

    private void OnSpeedSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || SpeedSizeOptions.SelectedIndex < 0) return;
        Settings.TraySpeedSize = (TraySpeedSize)SpeedSizeOptions.SelectedIndex;
        Save($"Tray speed shown as {SpeedSizeOptions.SelectedItem}.");
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        // Every default is assigned before a single Save, giving one log line and one theme
        // reapply. HiddenApps is left as it is.
        Settings.TraySpeedSize = TraySpeedSize.Large;
        Settings.Theme = ThemeChoice.System;
        Settings.Accent = "Teal";
        Settings.HeaderStyle = HeaderStyle.Accent;
        Settings.HeaderColor = null;
        Settings.RateUnit = RateUnit.Bytes;
        Settings.FlyoutAppCount = 10;
        Settings.FlyoutSort = FlyoutSort.Total;
        Settings.CompactRows = false;
        Settings.FlyoutBackground = FlyoutBackground.SeeThrough;
        Settings.TrayIconStyle = TrayIconStyle.Logo;
        Save("Appearance reset to the SelroNix defaults.");
    }

    private static void Save(string logText)
    {
        // Every change funnels through here in this order: log, announce the change, reapply
        // theming. It is static and touches no controls, so the page shows the result only when
        // Load next runs.
        SluiceServices.Log.Log("Settings", logText);
        SluiceServices.SettingsChanged();
        Services.Theming.Apply();
    }
}
