/*
 * Lists what an alert can be about. Members take implicit values from 0 in declaration order, so
 * inserting one in the middle renumbers those after it.
 */
namespace Sluice.Core.Alerts;

/// <summary>What an alert is about.</summary>
public enum AlertType
{
    NewApp,
    AppChanged,
    Bandwidth,
    DataCap,
    DnsChanged,
    ProxyChanged,
    HostsChanged,
    ArpSpoofing,
    RemoteDesktop,
    NewDevice,
    BadReputation,
    ThreatHost,
    Camera,
    Microphone,
    EvilTwin,
}
