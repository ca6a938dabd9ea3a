/*
 * Wraps a stored device row with ready-made display strings and an online flag derived from how
 * long ago it was last seen.
 */
using Sluice.Core.Storage;

namespace Sluice.Pages;

/// <summary>
///     One row with the presentation a line needs precomputed, so the XAML only binds strings
///     instead of running conversions per frame.
/// </summary>
public sealed class DeviceItem(DeviceRow row)
{
    /// <summary>
    /// IsOnline uses a strict comparison against this, so a device last seen 19 minutes ago is
    /// online and one seen exactly 20 minutes ago is not.
    /// </summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(20);

    public DeviceRow Row { get; } = row;

    public string Name => Row.Name ?? "Unknown device";

    public string Vendor => Row.Vendor ?? "—";

    public string Ip => Row.Ip;

    public string Mac => Row.Mac;

    public string FirstSeen => Row.FirstSeenUtc.ToLocalTime().ToString("d MMM yyyy");

    public string LastSeen => "Last seen " + Row.LastSeenUtc.ToLocalTime().ToString("d MMM HH:mm");

    /// <summary>
    ///     Seen recently enough to call online.
    /// </summary>
    public bool IsOnline => DateTime.UtcNow - Row.LastSeenUtc < OnlineWindow;
}
