/*
 * Picks the tray icon for the current style and state, and falls back to the logo pair when
 * rendering throws. The logo pair is loaded once. The plain silhouettes and the speed badge are
 * drawn as new icon handles, cached, and released only when they are replaced or on Dispose. Both
 * generated styles take their ink from a taskbar-theme answer that is read from the registry at
 * most every 30 seconds. The silhouettes are rebuilt when that answer flips. The badge is redrawn
 * only when its text, state, theme or accent changes.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Win32;
using Sluice.Core.Settings;
using Sluice.Core.Traffic;

namespace Sluice.Native;

/// <summary>
/// Builds the tray's icons: the logo, its plain silhouette in the taskbar's ink, and the
/// live-speed badge. Generated icons are destroyed as they are replaced.
/// </summary>
internal sealed class TrayIconArt : IDisposable
{
    /// <summary>
    /// Decided once per process; when the condensed face isn't installed, the badge text uses Segoe
    /// UI.
    /// </summary>
    static readonly string FontName = new System.Drawing.Text.InstalledFontCollection().Families.Any(f => f.Name == "Bahnschrift SemiBold Condensed")
        ? "Bahnschrift SemiBold Condensed"
        : "Segoe UI";

    readonly string _logoPath;
    readonly int _size;

    readonly nint _logo;
    readonly nint _logoPaused;
    nint _plain;
    nint _plainPaused;
    nint _speed;
    /// <summary>
    /// Null until the first silhouettes are built, so the first call to Plain never matches and
    /// always builds them.
    /// </summary>
    bool? _plainOnLight;
    /// <summary>
    /// Identifies what _speed was drawn from; null until the first badge is built.
    /// </summary>
    string? _speedKey;

    public TrayIconArt(string assets)
    {
        _logoPath = Path.Combine(assets, "sluice.ico");
        _size = IconLoader.SmallSize();
        _logo = IconLoader.LoadSmall(_logoPath);
        _logoPaused = IconLoader.LoadSmall(Path.Combine(assets, "sluice-paused.ico"));
    }

    /// <summary>
    /// The icon for the current state. An icon that fails to render falls back to the logo pair.
    /// </summary>
    public nint For(TrayIconStyle style, bool active, double downBytesPerSecond,
        AccentPalette accent, RateUnit unit, TraySpeedSize speedSize = TraySpeedSize.Large)
    {
        try
        {
            return style switch
            {
                TrayIconStyle.Plain => Plain(active),
                TrayIconStyle.Speed => Speed(active, downBytesPerSecond, accent, unit, speedSize),
                _ => active ? _logo : _logoPaused,
            };
        }
        catch (Exception)
        {
            // A throw in Speed before it stores a new handle leaves _speed and _speedKey as they
            // were.
            return active ? _logo : _logoPaused;
        }
    }

    bool _taskbarLight;
    DateTime _taskbarCheckedUtc = DateTime.MinValue;

    /// <summary>
    /// Whether the taskbar is in a light theme. The registry is read at most every 30 seconds;
    /// in between the cached answer is used. The taskbar theme and the app theme are separate
    /// settings, so this one is checked rather than assumed.
    /// </summary>
    bool TaskbarIsLight()
    {
        // _taskbarCheckedUtc starts at DateTime.MinValue, so the first call always reads the
        // registry.
        if (DateTime.UtcNow - _taskbarCheckedUtc < TimeSpan.FromSeconds(30))
        {
            return _taskbarLight;
        }

        _taskbarCheckedUtc = DateTime.UtcNow;
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // A missing key, a missing value or a non-int value counts as a dark taskbar, which gives
        // white ink.
        _taskbarLight = key?.GetValue("SystemUsesLightTheme") is int lightValue && lightValue == 1;
        return _taskbarLight;
    }

    Color Ink => TaskbarIsLight() ? Color.Black : Color.White;

    /// <summary>
    /// The logo's silhouette in the taskbar's ink, rebuilt when the taskbar theme changes.
    /// </summary>
    nint Plain(bool active)
    {
        var light = TaskbarIsLight();
        if (_plainOnLight != light)
        {
            // Releases the old pair before building the new one; on the first build both fields
            // still hold their default zero.
            IconLoader.Destroy(_plain);
            IconLoader.Destroy(_plainPaused);
            _plain = Silhouette(Ink, 1);
            // The paused silhouette keeps 45% of each pixel's alpha: 255 becomes (int)114.75,
            // which is 114.
            _plainPaused = Silhouette(Ink, 0.45);
            _plainOnLight = light;
        }

        return active ? _plain : _plainPaused;
    }

    /// <summary>
    /// The logo's silhouette as a tray icon at the small icon size.
    /// </summary>
    nint Silhouette(Color ink, double opacity)
    {
        using var icon = new Icon(_logoPath, _size, _size);
        using var mask = icon.ToBitmap();
        using var rendered = new Bitmap(_size, _size, PixelFormat.Format32bppArgb);
        for (var y = 0; y < _size; y++)
        {
            for (var x = 0; x < _size; x++)
            {
                // Guards against a bitmap smaller than the requested size; pixels outside it stay
                // fully transparent.
                var sampled = x < mask.Width && y < mask.Height;
                var alpha = sampled ? mask.GetPixel(x, y).A : 0;
                // Only the logo's alpha survives; every colour channel is replaced by the ink.
                rendered.SetPixel(x, y, Color.FromArgb((int)(alpha * opacity), ink));
            }
        }

        return rendered.GetHicon();
    }

    nint Speed(bool active, double downBytesPerSecond,
        AccentPalette accent, RateUnit unit, TraySpeedSize size)
    {
        string top, bottom;
        if (size == TraySpeedSize.Large)
        {
            top = RateFormat.Mega(downBytesPerSecond, unit);
            bottom = "";
        }
        else
        {
            (top, bottom) = RateFormat.Short(downBytesPerSecond, unit);
        }
        var light = TaskbarIsLight();
        // The key holds every input that changes the pixels, so identical readings reuse the
        // cached handle without redrawing.
        var key = $"{top}|{bottom}|{active}|{light}|{accent.Base}";
        if (key == _speedKey)
        {
            return _speed;
        }

        // While paused, the ink is drawn at alpha 150 and the accent is skipped, so both rows
        // share one colour.
        var ink = active ? Ink : Color.FromArgb(150, Ink);
        var accentColour = ink;
        // A light taskbar takes shade 5 and a dark one shade 1; a shade that fails to parse leaves
        // the lower row in ink.
        if (active && AccentPalettes.TryParse(accent.Shades[light ? 5 : 1], out var shade))
        {
            accentColour = Color.FromArgb(shade.R, shade.G, shade.B);
        }

        using var rendered = new Bitmap(_size, _size, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(rendered))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Large: one number filling the icon. Otherwise two rows, the lower one in the
            // accent shade.
            if (size == TraySpeedSize.Large)
            {
                Fill(g, top, ink, new RectangleF(0, 0, _size, _size));
            }
            else
            {
                Fill(g, top, ink, new RectangleF(0, 0, _size, _size * 0.6f));
                // At size 16, the top row spans y 0 to 9.6 and the lower row y 10.88 to 16, with a
                // gap between them.
                Fill(g, bottom, accentColour, new RectangleF(0, _size * 0.68f, _size, _size * 0.32f));
            }
        }

        // The new handle is made before the old one is released, so a failing GetHicon leaves the
        // previous badge and key intact.
        var icon = rendered.GetHicon();
        IconLoader.Destroy(_speed);
        _speed = icon;
        _speedKey = key;
        return _speed;
    }

    /// <summary>
    /// Fills the text's bold outline into the area, centred. The horizontal scale fits the text
    /// inside the area; the vertical scale fills the area's height but stretches the glyphs at
    /// most 35% beyond the horizontal scale. Empty text draws nothing.
    /// </summary>
    static void Fill(Graphics g, string text, Color colour, RectangleF area)
    {
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        using (var family = new FontFamily(FontName))
        {
            // Bold outline at 100 em units, scaled to the area below.
            path.AddString(text, family, 1, 100f, System.Drawing.PointF.Empty,
                StringFormat.GenericTypographic);
        }
        var raw = path.GetBounds();
        if (raw.Width <= 0f || raw.Height <= 0f)
        {
            return;
        }

        var scale = area.Height / raw.Height;
        var fits = Math.Min(scale, area.Width / raw.Width);
        // For a 200×100 outline in a 16×16 area: scale 0.16, fits min(0.16, 0.08) = 0.08, then
        // scale min(0.16, 0.108) = 0.108.
        scale = Math.Min(scale, fits * 1.35f);

        using var matrix = new System.Drawing.Drawing2D.Matrix();
        // Matrix calls prepend by default, so each point is first moved to the outline's origin,
        // then scaled, then offset to centre it in the area.
        matrix.Translate(
            area.X + (area.Width - raw.Width * fits) / 2f,
            area.Y + (area.Height - raw.Height * scale) / 2f);
        matrix.Scale(fits, scale);
        matrix.Translate(-raw.X, -raw.Y);
        path.Transform(matrix);
        using var brush = new SolidBrush(colour);
        g.FillPath(brush, path);
    }

    public void Dispose()
    {
        // Releases the loaded logo pair as well as the three generated handles.
        foreach (var icon in new[] { _logo, _logoPaused, _plain, _plainPaused, _speed })
        {
            IconLoader.Destroy(icon);
        }
    }
}
