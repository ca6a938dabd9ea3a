/*
 * Bundles one reading of the network rates for the widget designs to draw: current download and
 * upload, recent history, a per-app list and the ceilings that gauges fill against. The fraction
 * properties turn a rate into a 0 to 1 share of its ceiling.
 */
namespace Sluice.Widget;

/// <param name="Down">Current download rate, bytes per second.</param>
/// <param name="Up">Current upload rate, bytes per second.</param>
/// <param name="History">Oldest to newest, bytes per second, download then upload.</param>
/// <param name="DownScale">The ceiling a gauge measures against.</param>
/// <param name="UpScale">The same ceiling for upload.</param>
public sealed record WidgetSample(
    double Down,
    double Up,
    IReadOnlyList<(double Down, double Up)> History,
    IReadOnlyList<(string Name, double Down, double Up)> TopApps,
    double DownScale,
    double UpScale)
{
    /// <summary>
    /// A ceiling below 1 is raised to 1 so a zero scale cannot divide by zero, and the result is
    /// clamped, so 512 KiB against a 1 MiB ceiling gives 0.5 and 2 MiB gives 1.
    /// </summary>
    public double DownFraction => Math.Clamp(Down / Math.Max(1.0, DownScale), 0.0, 1.0);
    public double UpFraction => Math.Clamp(Up / Math.Max(1.0, UpScale), 0.0, 1.0);

    /// <summary>
    /// Zero rates, empty lists and ceilings of 1024 * 1024 = 1,048,576 bytes per second.
    /// </summary>
    public static WidgetSample Empty { get; } = new(0, 0,
        Array.Empty<(double, double)>(), Array.Empty<(string, double, double)>(),
        1024 * 1024, 1024 * 1024);
}
