/*
 * Keeps the app's look in step with its settings: Init stores the settings object and paints the
 * accent once, then Apply repaints and raises Changed for every window hooked up through Attach.
 * SetAccent builds a seven-shade palette, either a named one or the live Windows accent, and
 * writes the shades over the system-accent colour resources. It then retints the themed accent
 * brushes it finds by walking theme and merged dictionaries, and refreshes the shared row brushes.
 * Attach sets each window's requested theme and header look, and re-runs that on a theme change or
 * on Changed until the window closes. Init must run before Theme, IsDark, Header or Apply read the
 * settings.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sluice.Core.Settings;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace Sluice.Services;

/// <summary>
/// The shell's whole look, from the settings: which theme the chrome shows, and the accent that
/// backs the selection - applied to every window by overwriting the system-accent resources, so
/// the ListView's selected row and split-button's primary button follow without per-control code.
/// Applying fires <see cref="Changed"/>, and attached windows repaint.
/// </summary>
public static class Theming
{
    /// <summary>The accent palette in use: a named one, or Windows' own accent.</summary>
    public static AccentPalette Palette { get; private set; } = AccentPalettes.All[0];

    // Both Microsoft.UI and Windows.UI have a Colors class, so the colour types are named in full.
    public static Windows.UI.Color ToColor(string hex) => AccentPalettes.TryParse(hex, out var rgb)
        ? Windows.UI.Color.FromArgb(255, rgb.R, rgb.G, rgb.B)
        : Microsoft.UI.Colors.Gray;

    /// <summary>
    /// The row brushes, repainted from the palette and the theme on every accent change: limited rows'
    /// text, secondary text, and prioritised rows' translucent tint and edge.
    /// </summary>
    public static SolidColorBrush LimitedText { get; } = new();
    public static SolidColorBrush SecondaryText { get; } = new();
    /// <summary>
    /// PriorityTint and PriorityEdge share one shade, so a prioritised row's fill and border always
    /// match in hue.
    /// </summary>
    public static SolidColorBrush PriorityTint { get; } = new();
    public static SolidColorBrush PriorityEdge { get; } = new();

    /// <summary>A transparent brush, for rows without a tint.</summary>
    public static SolidColorBrush NoTint { get; } = new(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// Ordered lightest to darkest so key i takes Palette.Shades[i]; SetAccent reads shades 0 to 6
    /// by position, so a palette needs at least seven shades.
    /// </summary>
    private static readonly string[] AccentKeys =
    [
        "SystemAccentColorLight3", "SystemAccentColorLight2", "SystemAccentColorLight1", "SystemAccentColor",
        "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3",
    ];

    // Explicitly themed brush overrides must be retinted too, otherwise controls
    // keep Windows' adaptive blue even though the static SystemAccentColor resources changed.
    private static readonly (string Key, int LightIndex, int DarkIndex)[] AccentBrushes =
    [
        ("AccentFillColorDefaultBrush", 4, 1),
        ("AccentFillColorSecondaryBrush", 4, 1),
        ("AccentFillColorTertiaryBrush", 4, 1),
        ("AccentTextFillColorPrimaryBrush", 5, 0),
        ("AccentTextFillColorSecondaryBrush", 6, 0),
        ("AccentTextFillColorTertiaryBrush", 4, 1),
        ("AccentFillColorSelectedTextBackgroundBrush", 3, 3),
    ];

    /// <summary>The theme the UI shows: the setting, or (for System) the Windows setting.</summary>
    public static ElementTheme Theme => _settings.Theme switch
    {
        ThemeChoice.Light => ElementTheme.Light,
        ThemeChoice.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    /// <summary>
    /// Assigned only by Init; until then it is null, so Theme, IsDark, Header and SetAccent would
    /// throw a NullReferenceException.
    /// </summary>
    private static SluiceSettings _settings = null!;

    /// <summary>
    /// The header's look from the settings: transparent (its text left to the window's theme), an accent
    /// gradient whose text suits its right-hand end, a custom colour when it parses, or otherwise the
    /// palette's dark accent shade - each with the text theme that stays readable on it.
    /// </summary>
    public static HeaderLook Header() => _settings.HeaderStyle switch
    {
        HeaderStyle.Subtle => new(new SolidColorBrush(Microsoft.UI.Colors.Transparent), ElementTheme.Default),
        HeaderStyle.Gradient => new(new LinearGradientBrush
        {
            StartPoint = new(0, .5), EndPoint = new(1, .5),
            GradientStops = { new() { Color = ToColor(Palette.Shades[5]), Offset = 0 },
                              new() { Color = ToColor(Palette.Shades[3]), Offset = 1 } },
        }, TextThemeOn(Palette.Shades[3])),
        HeaderStyle.Custom when _settings.HeaderColor is { } hex && AccentPalettes.TryParse(hex, out _)
            => new(new SolidColorBrush(ToColor(hex)), TextThemeOn(hex)),
        _ => new(new SolidColorBrush(ToColor(Palette.Shades[4])), TextThemeOn(Palette.Shades[4])),
    };

    /// <summary>The header's guaranteed text theme: light text on a dark sky, dark on a light one.</summary>
    private static ElementTheme TextThemeOn(string hex) =>
        AccentPalettes.TryParse(hex, out var rgb) && AccentPalettes.IsLight(rgb)
            ? ElementTheme.Light : ElementTheme.Dark;

    /// <summary>Point at the loaded settings and apply the accent once.</summary>
    public static void Init(SluiceSettings settings)
    {
        // Stored before SetAccent because SetAccent reads both the accent name and the theme
        // choice from it.
        _settings = settings;
        SetAccent();
    }

    /// <summary>Repaint the accent and tell the attached windows.</summary>
    public static void Apply()
    {
        // Resources and row brushes are repainted before Changed fires, so handlers that
        // re-request the theme already find the new colours.
        SetAccent();
        Changed?.Invoke();
    }

    /// <summary>Fires when a setting the shell repaints has changed.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Bind a window's chrome to the settings and the system theme, until the window closes. On a change
    /// RequestedTheme is flipped before it is reasserted, so the new theme is applied afresh.
    /// </summary>
    /// <param name="painted">Whether the header's text is dark-themed - what the caption buttons paint for.</param>
    public static void Attach(Window window, FrameworkElement root, Panel? header, Action<bool>? painted = null)
    {
        // Repaints only the header, taking its background and text theme from Header(); with no
        // header panel, painted is never called.
        void OnTheme()
        {
            var look = Header();
            if (header is not null)
            {
                header.Background = look.Background;
                header.RequestedTheme = look.Theme;
                // A Default header theme inherits from root, so root.ActualTheme decides; for
                // example, a transparent header in a dark window reports true.
                painted?.Invoke((look.Theme == ElementTheme.Default ? root.ActualTheme : look.Theme)
                    == ElementTheme.Dark);
            }
        }

        void OnChanged()
        {
            // Switching to the opposite of the current ActualTheme first ensures the next
            // assignment is a real change even when Theme is unchanged, so the element re-reads
            // its themed resources.
            root.RequestedTheme = root.ActualTheme == ElementTheme.Light ? ElementTheme.Dark : ElementTheme.Light;
            root.RequestedTheme = Theme;
            OnTheme();
        }

        root.RequestedTheme = Theme;
        OnTheme();
        // Under the System choice, a Windows theme switch changes root.ActualTheme, which repaints
        // the row brushes and the header without any Changed event.
        root.ActualThemeChanged += (_, __) => { SetAccent(); OnTheme(); };
        Changed += OnChanged;
        // Unsubscribing on close stops the static Changed event from keeping a closed window alive
        // and repainting it.
        window.Closed += (_, _) => Changed -= OnChanged;
    }

    /// <summary>Whether the chrome is showing the dark shades - the request, or for System the Windows theme.</summary>
    public static bool IsDark => _settings.Theme switch
    {
        ThemeChoice.Light => false,
        ThemeChoice.Dark => true,
        _ => new UISettings().GetColorValue(UIColorType.Background) == Microsoft.UI.Colors.Black,
    };

    /// <summary>
    /// An app resource by its key: looked up first in the current theme's dictionaries and their merges,
    /// then in the plain app dictionary.
    /// </summary>
    public static object? Resource(string key)
    {
        try
        {
            // IsDark selects which theme dictionaries are searched; if the walk throws, the plain
            // app dictionary is used instead.
            if (Find(Application.Current.Resources, key, !IsDark, 0) is { } value) return value;
        }
        catch (Exception) { }
        return Application.Current.Resources.TryGetValue(key, out var plain) ? plain : null;
    }

    private static object? Find(ResourceDictionary dictionary, string key, bool light, int depth)
    {
        // Caps the walk at eight levels of merged dictionaries.
        if (depth > 8) return null;
        foreach (var (theme, content) in dictionary.ThemeDictionaries)
        {
            // A "Default" dictionary counts as dark, as in Recolour; dictionaries under any other
            // theme key are never searched.
            var named = theme is "Light" ? light : theme is "Default" or "Dark" && !light;
            if (named && content is ResourceDictionary d && FindIn(d, key, depth) is { } found) return found;
        }
        // Theme dictionaries at this level win over anything found in merged dictionaries.
        foreach (var merged in dictionary.MergedDictionaries)
            if (Find(merged, key, light, depth + 1) is { } found) return found;
        return null;
    }

    private static object? FindIn(ResourceDictionary theme, string key, int depth)
    {
        if (depth > 8) return null;
        // Inside a theme dictionary, its own entries win over those of its merges.
        if (theme.TryGetValue(key, out var value)) return value;
        foreach (var merged in theme.MergedDictionaries)
            if (FindIn(merged, key, depth + 1) is { } nested) return nested;
        return null;
    }

    private static void SetAccent()
    {
        // "Windows" reads the system accent afresh on every call; any other name goes through
        // AccentPalettes.Resolve.
        Palette = _settings.Accent == "Windows" ? WindowsPalette() : AccentPalettes.Resolve(_settings.Accent);
        var resources = Application.Current.Resources;

        for (var i = 0; i < AccentKeys.Length; i++)
            resources[AccentKeys[i]] = ToColor(Palette.Shades[i]);
        // Errors while retinting are swallowed so that the row brushes below are still updated.
        try
        {
            // Retint the accent brushes the theme dictionaries hold as well.
            Recolour(resources, 0);
        }
        catch (Exception) { }

        // Limited rows use the lightest shade (0) on dark and shade 5 on light, keeping the text
        // in contrast with the background.
        LimitedText.Color = ToColor(Palette.Shades[IsDark ? 0 : 5]);
        // Secondary text is not tied to the accent: white at alpha 197 on dark, black at alpha 158
        // on light.
        SecondaryText.Color = IsDark ? Windows.UI.Color.FromArgb(197, 255, 255, 255) : Windows.UI.Color.FromArgb(158, 0, 0, 0);
        var edge = ToColor(Palette.Shades[IsDark ? 1 : 4]);
        // The tint reuses the edge shade (1 on dark, 4 on light) at alpha 56 or 38, about 22% or
        // 15% opaque.
        PriorityTint.Color = Windows.UI.Color.FromArgb(IsDark ? (byte)56 : (byte)38, edge.R, edge.G, edge.B);
        PriorityEdge.Color = ToColor(Palette.Shades[IsDark ? 1 : 4]);
    }

    /// <summary>
    /// Recursively retint accent brushes inside the light and dark theme dictionaries and their merges.
    /// </summary>
    private static void Recolour(ResourceDictionary dictionary, int depth)
    {
        if (depth > 8) return;
        foreach (var (theme, content) in dictionary.ThemeDictionaries)
        {
            if (content is not ResourceDictionary d) continue;
            // Both theme sets are retinted whatever theme is showing: "Light" takes LightIndex
            // shades, while "Default" and "Dark" take DarkIndex.
            switch (theme)
            {
                case "Light": RecolourTheme(d, true, depth); break;
                case "Default":
                case "Dark": RecolourTheme(d, false, depth); break;
            }
        }
        foreach (var merged in dictionary.MergedDictionaries) Recolour(merged, depth + 1);
    }

    private static void RecolourTheme(ResourceDictionary theme, bool light, int depth)
    {
        if (depth > 8) return;
        // Only existing SolidColorBrush entries are changed, and in place, so holders of the brush
        // see the new colour; for example, AccentFillColorDefaultBrush gets shade 4 in light and 1
        // in dark.
        foreach (var (key, lightIndex, darkIndex) in AccentBrushes)
            if (theme.TryGetValue(key, out var brush) && brush is SolidColorBrush s)
                s.Color = ToColor(Palette.Shades[light ? lightIndex : darkIndex]);
        foreach (var merged in theme.MergedDictionaries) RecolourTheme(merged, light, depth + 1);
    }

    /// <summary>Windows' own accent as a palette of its seven shades, lightest first.</summary>
    private static AccentPalette WindowsPalette()
    {
        var ui = new UISettings();
        string Hex(UIColorType type)
        {
            // Alpha is dropped here: ToHex gets only RGB, and ToColor later restores full opacity.
            var c = ui.GetColorValue(type);
            return AccentPalettes.ToHex((c.R, c.G, c.B));
        }
        // Shades run from AccentLight3 to AccentDark3, matching the order of AccentKeys.
        return new("Windows", [Hex(UIColorType.AccentLight3), Hex(UIColorType.AccentLight2), Hex(UIColorType.AccentLight1),
            Hex(UIColorType.Accent), Hex(UIColorType.AccentDark1), Hex(UIColorType.AccentDark2), Hex(UIColorType.AccentDark3)]);
    }
}
