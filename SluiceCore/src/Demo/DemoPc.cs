/*
 * Fakes machine details and network probes for demo mode. It returns fixed names and addresses and
 * adds short delays so scans and remote fetches feel real.
 */
using Sluice.Core.Remote;
using Sluice.Core.Settings;
using Sluice.Core.Storage;

namespace Sluice.Core.Demo;

/// <summary>Local PC and LAN probes in demo mode.</summary>
public sealed class DemoPc : IPcSource
{
    private readonly string _version;

    public DemoPc(string version) => _version = version;

    public string MachineName => "WORKSTATION-07";

    public IReadOnlyList<string> LocalAddresses() => ["192.168.1.23"];

    public IReadOnlyList<string> NetworkNames() => ["Office Wi-Fi"];

    public HashSet<string> RunningExeNames() => DemoData.RunningExeNames();

    public async Task<IReadOnlyList<DeviceRow>> ScanDevicesAsync()
    {
        // The delay mimics a real scan. Devices unseen for 20 minutes or more are dropped, and the
        // rest are stamped as seen now.
        await Task.Delay(1200);
        var now = DateTime.UtcNow;
        return DemoData.Devices(now)
            .Where(d => now - d.LastSeenUtc < TimeSpan.FromMinutes(20))
            .Select(d => d with { LastSeenUtc = now })
            .ToList();
    }

    public async Task<(RemoteSummary? Summary, string? Error)> FetchRemoteAsync(RemotePc pc)
    {
        await Task.Delay(150);
        // Only one address answers, and every other remote PC reports as offline.
        return pc.Address == "192.168.1.42"
            ? (DemoData.RemoteSummary(DateTime.UtcNow, _version), null)
            : (null, "Offline (no answer).");
    }
}
