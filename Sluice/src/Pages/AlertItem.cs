/*
 * Wraps one alert for display, exposing its title, detail, a type label, a read flag and a short
 * local time. It also picks a glyph for each alert type and marks four types as serious.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Core.Alerts;
using Sluice.Core.Storage;
using Sluice.Services;

namespace Sluice.Pages;

public sealed class AlertItem
{
    public AlertItem(Alert alert) => Alert = alert;
    public Alert Alert { get; }
    public string Title => Alert.Title;
    public string Detail => Alert.Detail;
    public string TypeLabel => AlertTypes.Label(Alert.Type);
    /// <summary>
    /// Unread is simply the negation of the alert's Read flag.
    /// </summary>
    public bool IsUnread => !Alert.Read;
    /// <summary>
    /// Formats as day without a leading zero, abbreviated month and 24-hour time.
    /// </summary>
    public string Time => Alert.AtUtc.ToLocalTime().ToString("d MMM HH:mm");

    /// <summary>A glyph for the kind of alert.</summary>
    public string Glyph => GlyphFor(Alert.Type);
    /// <summary>
    /// Exactly four types count as serious; every other type is not.
    /// </summary>
    public bool IsSerious =>
        Alert.Type is AlertType.ThreatHost or AlertType.BadReputation
            or AlertType.ArpSpoofing or AlertType.EvilTwin;

    /// <summary>
    /// Static so it can be called without an alert; three types share the shield glyph, and any
    /// type not listed falls back to the globe.
    /// </summary>
    public static string GlyphFor(AlertType type) => type switch
    {
        AlertType.ThreatHost or AlertType.BadReputation or AlertType.ArpSpoofing
            => Glyphs.Shield,
        AlertType.DataCap or AlertType.Bandwidth => Glyphs.Chart,
        AlertType.NewDevice => Glyphs.Devices,
        AlertType.Camera => Glyphs.Camera,
        AlertType.Microphone => Glyphs.Microphone,
        AlertType.EvilTwin => Glyphs.Wifi,
        AlertType.DnsChanged or AlertType.ProxyChanged or AlertType.HostsChanged => Glyphs.Warning,
        AlertType.RemoteDesktop => Glyphs.Remote,
        _ => Glyphs.Globe,
    };
}
