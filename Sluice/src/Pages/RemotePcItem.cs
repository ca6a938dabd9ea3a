/*
 * Card view model for one paired PC. RefreshAsync fetches a status snapshot and turns it into
 * display strings, each assigned through Set so bound UI updates. On a failed fetch only IsOnline
 * and Status change, so rates, apps and alerts keep their last values.
 */
using System.Linq;
using System.Threading.Tasks;

using Sluice.Core.Remote;
using Sluice.Core.Settings;
using Sluice.Core.Traffic;
using Sluice.Services;

namespace Sluice.Pages;

/// <summary>
/// One PC you have paired, as its own card.
/// </summary>
public sealed class RemotePcItem : Sluice.ViewModels.Observable
{
    /// <summary>
    /// Placeholder text shown until the first successful refresh.
    /// </summary>
    string _rates = "…", _status = "Connecting…", _topApps = "", _alerts = "";
    bool _online;

    public RemotePcItem(RemotePc pc) => Pc = pc;

    public RemotePc Pc { get; }
    public string Name => Pc.Name;
    public string Where => $"{Pc.Address}:{Pc.Port}";

    public bool IsOnline { get => _online; private set => Set(ref _online, value); }
    public string Rates { get => _rates; private set => Set(ref _rates, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string TopApps { get => _topApps; private set => Set(ref _topApps, value); }
    public string Alerts { get => _alerts; private set => Set(ref _alerts, value); }

    public async Task RefreshAsync()
    {
        var (summary, error) = await SluiceServices.Pc.FetchRemoteAsync(Pc);
        // A null snapshot means offline, and the status shows the returned error or "Offline."
        // when there is none.
        if (summary is null) { IsOnline = false; Status = error ?? "Offline."; return; }

        IsOnline = true;
        Rates = "↓ " + RateFormat.Format(summary.DownBytesPerSecond) + "   ↑ " + RateFormat.Format(summary.UpBytesPerSecond);
        // Being unlicensed outranks the limits state: licensed with limits disabled reads "limits
        // paused".
        Status = summary.Machine + " · Sluice " + summary.Version + " · "
               + (!summary.Licensed ? "not licensed" : summary.LimitsEnabled ? "limits on" : "limits paused")
               + " · firewall " + summary.FirewallMode;
        // One line per app, for example "Name: ↓ x  ↑ y"; an empty list shows "Quiet right now."
        // instead.
        TopApps = summary.TopApps.Count == 0
            ? "Quiet right now."
            : string.Join("\n", summary.TopApps.Select(a =>
                $"{a.Name}: ↓ {RateFormat.Format(a.DownBytesPerSecond)}  ↑ {RateFormat.Format(a.UpBytesPerSecond)}"));
        // Empty when nothing is unread; 3 unread with a recent alert titled T gives "3 unread
        // alerts: T", and only the first recent alert is named.
        Alerts = summary.UnreadAlerts == 0 ? ""
            : $"{summary.UnreadAlerts} unread alert{(summary.UnreadAlerts == 1 ? "" : "s")}"
              + (summary.RecentAlerts.Count > 0 ? ": " + summary.RecentAlerts[0].Title : "");
    }
}
