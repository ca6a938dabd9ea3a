/*
 * Writes a bytes-per-second figure as text in byte units, which step by 1024, or in bit units,
 * which multiply by 8 and step by 1000. Format and Short share Parts, which picks the kilo, mega
 * or giga tier and the number's precision; Short then keeps two characters of the suffix. Mega
 * works on its own and starts from mega-units. Unit is a static setting read by the one-argument
 * Format, and all output uses the current culture.
 */
using System.Globalization;

namespace Sluice.Core.Traffic;

/// <summary>
/// How the per-app speeds are written. One place, because the widget and the exports
/// must never disagree about what "megabytes" means.
/// </summary>
public static class RateFormat
{
    /// <summary>Which unit app speeds are shown in.</summary>
    public static RateUnit Unit { get; set; }

    /// <summary>The rate in the current <see cref="Unit"/>.</summary>
    public static string Format(double bytesPerSecond) => Format(bytesPerSecond, Unit);

    /// <summary>
    /// The rate in <paramref name="unit"/>: a whole number of kilo-units below a thousand,
    /// otherwise mega- or giga-units, with one optional decimal below 10.
    /// </summary>
    public static string Format(double bytesPerSecond, RateUnit unit)
    {
        // 1536 bytes a second in bytes: 1536 / 1024 = 1.5, which rounds to 2, giving "2 KB/s".
        var (value, suffix) = Parts(bytesPerSecond, unit, "0.#");
        return $"{value} {suffix}";
    }

    /// <summary>
    /// The same figure split for a two-line layout: the number on one line and the
    /// two-character unit ("KB", "MB", "kb" or "Mb") on the next.
    /// </summary>
    public static (string Top, string Bottom) Short(double bytesPerSecond, RateUnit unit)
    {
        var (value, suffix) = Parts(bytesPerSecond, unit, "0.0");
        return (value, suffix[..2]);
    }

    /// <summary>The rate in megabits or megabytes, with a "G" suffix from a thousand up.</summary>
    public static string Mega(double bytesPerSecond, RateUnit unit)
    {
        var culture = CultureInfo.CurrentCulture;
        var mega = unit == RateUnit.Bits ? bytesPerSecond * 8 / 1e6 : bytesPerSecond / (1024.0 * 1024);
        // Anything that would read "0.0" is a plain zero.
        if (mega < 0.05)
        {
            return "0";
        }
        if (mega < 10)
        {
            return mega.ToString("0.0", culture);
        }
        // From a thousand up the figure moves to the giga tier.
        if (Math.Round(mega) < 1000)
        {
            return Math.Round(mega).ToString("0", culture);
        }
        // For bits, 1200 megabits divides to 1.2 and prints "1.2G".
        var giga = mega / (unit == RateUnit.Bits ? 1000 : 1024);
        return giga.ToString(giga < 10 ? "0.#" : "0", culture) + "G";
    }

    private static (string Value, string Suffix) Parts(double bytesPerSecond, RateUnit unit, string smallFormat)
    {
        var culture = CultureInfo.CurrentCulture;
        var step = unit == RateUnit.Bits ? 1000.0 : 1024;
        var value = unit == RateUnit.Bits ? bytesPerSecond * 8 : bytesPerSecond;
        var units = unit == RateUnit.Bits ? new[] { "kbps", "Mbps", "Gbps" } : new[] { "KB/s", "MB/s", "GB/s" };
        value /= step;
        // Below a thousand after rounding the number is whole in the first tier; above it
        // the unit steps up and the number gets small-number precision below 10.
        if (Math.Round(value) < 1000)
        {
            return (Math.Round(value).ToString("0", culture), units[0]);
        }
        value /= step;
        var tier = 1;
        // The same rounded test picks the giga tier, which is the last. Anything past it stays in
        // giga-units however large.
        if (Math.Round(value) >= 1000)
        {
            value /= step;
            tier = 2;
        }
        // Below 10 the small format applies, so 5.0 prints "5" through Format's "0.#" and "5.0"
        // through Short's "0.0".
        return (value.ToString(value < 10 ? smallFormat : "0", culture), units[tier]);
    }
}
