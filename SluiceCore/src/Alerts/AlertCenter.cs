/*
 * Defines stored alerts, their labels and default toggles, and the per-type settings, and sends
 * every alert through AlertCenter.Raise. Raise checks the type's toggle and applies an optional
 * cooldown keyed by type and repeat key. It then writes to the database and logs the alert, and
 * only after that fires Raised with the stored id.
 */
using Sluice.Core.Storage;

namespace Sluice.Core.Alerts;

/// <summary>An alert that fired, as stored in the database.</summary>
public sealed record Alert(long Id, DateTime AtUtc, AlertType Type, string Title, string Detail, string? AppKey, bool Read);

/// <summary>
/// What each alert means, and whether it is on by default.
/// Every alert is on by default except the camera and microphone ones.
/// </summary>
public static class AlertTypes
{
    /// <summary>
    /// Types not listed show their enum name.
    /// </summary>
    public static string Label(AlertType type) => type switch
    {
        AlertType.NewApp => "New app on the network",
        AlertType.AppChanged => "App changed (updated or replaced)",
        AlertType.Bandwidth => "Bandwidth spike",
        AlertType.DataCap => "Data cap reached",
        AlertType.DnsChanged => "DNS servers changed",
        AlertType.ProxyChanged => "Proxy settings changed",
        AlertType.HostsChanged => "Hosts file changed",
        AlertType.ArpSpoofing => "Possible ARP spoofing",
        AlertType.RemoteDesktop => "Remote Desktop session",
        AlertType.NewDevice => "New device on your network",
        AlertType.BadReputation => "App flagged by VirusTotal",
        AlertType.ThreatHost => "Connection to a known-bad host",
        AlertType.Camera => "Camera in use",
        AlertType.Microphone => "Microphone in use",
        AlertType.EvilTwin => "Possible evil-twin Wi-Fi",
        _ => type.ToString(),
    };

    /// <summary>The alerts a new user gets: all but camera and microphone, which are opt-in.</summary>
    public static bool OnByDefault(AlertType type) =>
        type is not (AlertType.Camera or AlertType.Microphone);
}

/// <summary>
/// What to alert on, and where the line is for the bandwidth spike. Persisted in settings.
/// Whether anything shows up is decided here, in one place, so every detector is held to the same toggle.
/// </summary>
public sealed class AlertSettings
{
    /// <summary>
    /// Holds only explicit choices. A missing entry does not mean off.
    /// </summary>
    public Dictionary<AlertType, bool> Enabled { get; set; } = new();

    /// <summary>The bandwidth alert fires once the whole PC passes this rate, summed over everything.</summary>
    public double BandwidthMegabytesPerSecond { get; set; } = 20;

    /// <summary>Pop a card over the traffic window when an alert fires. Off and the bell still fills.</summary>
    public bool Popups { get; set; } = true;

    /// <summary>
    /// Types absent from the dictionary fall back to the default, so they are on unless they are
    /// camera or microphone.
    /// </summary>
    public bool IsOn(AlertType type) => Enabled.TryGetValue(type, out var on) ? on : AlertTypes.OnByDefault(type);
}

/// <summary>
/// Writes alerts to the database, records them in the traffic log, and tells the UI.
///
/// Every Raise goes through here:
///   .The alert setting for its type is consulted, so the safe choice is made in one place and not re-made in the
/// detectors.
///   .A de-dupe window, so a flapping value cannot write the same alert a hundred times.
/// </summary>
public sealed class AlertCenter(SluiceDatabase db, TrafficLog log, Func<AlertSettings> settings)
{
    private readonly object _gate = new();
    /// <summary>
    /// Last raise time per type-and-key, shared across threads and guarded by _gate.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastRaised = new();

    /// <summary>Raised on the thread that detected the change. The UI marshals before it touches anything.</summary>
    public event Action<Alert>? Raised;

    /// <summary>
    /// Calls the settings delegate each time, so changes made elsewhere apply to the next Raise.
    /// </summary>
    public AlertSettings Settings => settings();

    /// <summary>
    /// Records one alert. Returns whether anything was written, which is false when that type is off, the same alert fired inside the de-dupe window, or the database write failed.
    /// </summary>
    public bool Raise(AlertType type, string title, string detail, string? appKey = null,
        string? evidence = null, TimeSpan? cooldown = null)
    {
        if (!settings().IsOn(type)) return false;
        var now = DateTime.UtcNow;

        lock (_gate)
        {
            // Without evidence, the title identifies repeats, so two alerts with the same type
            // and title share one cooldown.
            var key = $"{type}|{evidence ?? title}";
            // With no cooldown, every raise is written. The time is still recorded, and it is
            // recorded before the database write, so a failed write still starts the window.
            if (cooldown is { } window && _lastRaised.TryGetValue(key, out var when) && now - when < window) return false;
            _lastRaised[key] = now;
        }

        var alert = new Alert(0, now, type, title, detail, appKey, false);
        // The database supplies the id. Any exception drops the alert without logging it or
        // raising the event.
        try { alert = alert with { Id = db.AddAlert(alert) }; } catch (Exception) { return false; }
        log.Log("Alert", title + " - " + detail, appKey);
        // Handlers run on the caller's thread after the write, so every listener sees a stored id.
        Raised?.Invoke(alert);
        return true;
    }
}
