/*
 * The accent palettes the appearance settings name: each a base colour and seven shades, lightest
 * first, mixed toward white above the base and toward black below it. A saved accent that is a
 * #RRGGBB hex gets a palette of its own; an unknown name falls back to Teal.
 */
using System.Globalization;

namespace Sluice.Core.Settings;

/// <summary>A named accent: seven #RRGGBB shades, lightest first; the fourth is the base.</summary>
public sealed record AccentPalette(string Name, string[] Shades)
{
    public string Base => Shades[3];
}

public static class AccentPalettes
{
    public static IReadOnlyList<AccentPalette> All { get; } =
    [
        From("Teal", "#00838F"), From("Blue", "#0063B1"), From("Purple", "#744DA9"), From("Pink", "#C30052"),
        From("Red", "#D13438"), From("Orange", "#CA5010"), From("Green", "#107C10"), From("Graphite", "#515C6B"),
    ];

    /// <summary>The palette saved under a name, or one built from a saved hex; Teal otherwise.</summary>
    public static AccentPalette Resolve(string? name) =>
        All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? (name is not null && TryParse(name, out _) ? From(name, name) : All[0]);

    public static string ToHex((byte R, byte G, byte B) rgb) => $"#{rgb.R:X2}{rgb.G:X2}{rgb.B:X2}";

    /// <summary>Reads #RRGGBB (the # optional).</summary>
    public static bool TryParse(string? hex, out (byte R, byte G, byte B) rgb)
    {
        rgb = default;
        var digits = hex?.TrimStart('#');
        if (digits is not { Length: 6 } || !int.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return false;
        rgb = ((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    /// <summary>Whether dark text reads better on the colour (perceived brightness over half).</summary>
    public static bool IsLight((byte R, byte G, byte B) rgb) => rgb.R * 0.299 + rgb.G * 0.587 + rgb.B * 0.114 > 128;

    private static AccentPalette From(string name, string hex)
    {
        TryParse(hex, out var rgb);
        string Mix(byte to, double amount)
        {
            byte Channel(byte c) => (byte)Math.Round(c + (to - c) * amount);
            return ToHex((Channel(rgb.R), Channel(rgb.G), Channel(rgb.B)));
        }
        return new(name, [Mix(255, .6), Mix(255, .4), Mix(255, .2), ToHex(rgb), Mix(0, .2), Mix(0, .4), Mix(0, .6)]);
    }
}
