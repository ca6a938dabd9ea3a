/*
 * Polls machine-wide network settings and Remote Desktop sign-ins on one background thread,
 * alerting when a reading differs from the last one. Every 10 seconds Run checks Remote Desktop
 * sessions. Every third pass (30 seconds) it also reads the DNS server list, the proxy settings, a
 * hash of the hosts file and the router's hardware address from the ARP table. Each check keeps
 * its previous reading in fields used only by that thread, and its first reading is stored as a
 * baseline without alerting. Dispose cancels the loop and waits briefly for it.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32;
using Sluice.Core.Network;

namespace Sluice.Core.Alerts;

/// <summary>
/// "Something on this machine changed your network behind your back."
///
/// Malware's favourite first move is to point your DNS at a server it owns,
/// or set a machine-wide proxy, or rewrite the hosts file - all of which
/// silently route everything through it, and none of which leave any trace in
/// a process list.
///
/// ARP spoofing is the other one worth watching for on a shared network: one
/// device claiming the router's hardware address is how that works.
///
/// All of this is read-only, and most of it is free - no driver, no admin.
/// </summary>
public sealed class SystemWatcher : IDisposable
{
    private readonly AlertCenter _alerts;
    /// <summary>
    /// Cancelling this ends Run's loop and also cuts its 10-second wait short.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;

    /// <summary>
    /// Each holds the last non-null reading and stays null until the first successful read. Compare
    /// updates them through ref.
    /// </summary>
    private string? _dns;
    private string? _proxy;
    private string? _hosts;
    /// <summary>
    /// Maps gateway address text to the hardware address last seen for it. Entries are only ever
    /// added or overwritten.
    /// </summary>
    private readonly Dictionary<string, string> _gatewayMacs = new();

    public SystemWatcher(AlertCenter alerts)
    {
        _alerts = alerts;
        _thread = new Thread(Run) { IsBackground = true, Name = "Sluice system watcher" };
        _thread.Start();
    }

    private void Run()
    {
        // Settings change rarely and the ARP table is a handful of lines, so
        // this is cheap - a few reads every tick. 10 seconds is well inside
        // "why did my DNS change and nobody told me".
        var tick = 0;

        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Ticks 0, 3, 6 and so on run the settings checks, so they happen at startup and
                // then every 30 seconds.
                if (tick % 3 == 0)
                {
                    CheckSettings();
                }

                // This shares the try with the settings checks, so an exception there also skips
                // this pass's Remote Desktop check. The empty catch keeps the loop alive.
                CheckRemoteDesktop();
            }
            catch (Exception)
            {
            }

            tick++;
            // Returns at once when Dispose cancels, instead of sleeping the full 10 seconds.
            _stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
        }
    }

    private void CheckSettings()
    {
        Compare(ref _dns, DnsServers(), AlertType.DnsChanged, "DNS servers changed", now =>
            $"Name lookups now go to {now}. If you didn't change this, something else did (malware often does).");

        Compare(ref _proxy, Proxy(), AlertType.ProxyChanged, "Proxy settings changed", now =>
            $"Web traffic setting is now: {now}.");

        Compare(ref _hosts, HostsHash(), AlertType.HostsChanged, "The hosts file changed", _ =>
            $"{HostsPath} was modified. It can redirect websites, so check it if you didn't edit it.");

        CheckGateways();
    }

    /// <summary>
    /// The first reading is just a baseline - turning Sluice on shouldn't
    /// announce how the PC was configured before it.
    /// </summary>
    private void Compare(ref string? last, string? now, AlertType type, string title, Func<string, string> detail)
    {
        // A failed or empty reading is ignored and the previous value kept. A brief outage doesn't
        // count as a change, and the next good reading is compared with the one before the outage.
        if (now is null)
        {
            return;
        }

        // This is a plain string comparison. A DNS list going from one server to two differs and
        // alerts once, and the new list becomes the baseline.
        if (last is not null && last != now)
        {
            _alerts.Raise(type, title, detail(now));
        }

        last = now;
    }

    private void CheckGateways()
    {
        var table = ArpTable.Read();

        foreach (var subnet in DeviceScanner.LocalSubnets())
        {
            var gateway = subnet.Gateway.ToString();
            // Matches on address text. A gateway missing from the ARP table is skipped, and its
            // stored hardware address is left as it was.
            var now = table.FirstOrDefault(a => a.Address.ToString() == gateway);
            if (now is null)
            {
                continue;
            }

            // The first sighting of a gateway only records its hardware address; an alert needs an
            // earlier, different one.
            if (_gatewayMacs.TryGetValue(gateway, out var before) && before != now.Mac)
            {
                _alerts.Raise(
                    AlertType.ArpSpoofing,
                    "Your router's hardware address changed",
                    $"{gateway} used to answer from {before}, now from {now.Mac}. That's normal after replacing the router; otherwise someone may be intercepting traffic.",
                    evidence: gateway + now.Mac,
                    cooldown: TimeSpan.FromHours(1));
            }

            _gatewayMacs[gateway] = now.Mac;

            // Two devices with the same hardware address is how ARP spoofing
            // announces itself to anyone watching - and a router should never
            // share an address with another device. This is checked every
            // pass, not only when the gateway's own address changes.
            var clone = table.Where(a => a.Mac == now.Mac && a.Address.ToString() != gateway && !a.IsStatic).ToList();
            // Static entries are never counted as clones. The evidence carries a "dup" prefix,
            // unlike the address-change alert, whose evidence is the gateway plus the address.
            if (clone.Count > 0)
            {
                _alerts.Raise(
                    AlertType.ArpSpoofing,
                    "Another device is answering as your router",
                    $"{string.Join(", ", clone.Select(i => i.Address))} share the router's hardware address {now.Mac}.",
                    evidence: "dup" + now.Mac,
                    cooldown: TimeSpan.FromHours(1));
            }
        }
    }

    private void CheckRemoteDesktop()
    {
        var now = RemoteDesktopSessions();

        // The first call only records the current session ids. Later calls alert on ids missing
        // from the previous call's set, so {3} followed by {3, 5} raises for session 5 only.
        if (!_rdpBaseline)
        {
            foreach (var session in now.Where(s => !_rdpSessions.Contains(s.Id)))
            {
                _alerts.Raise(
                    AlertType.RemoteDesktop,
                    "Someone connected with Remote Desktop",
                    $"{(string.IsNullOrEmpty(session.User) ? "A user" : session.User)} signed in from {session.Client ?? "an unknown address"}.",
                    evidence: session.Id.ToString(),
                    cooldown: TimeSpan.FromMinutes(5));
            }
        }

        _rdpBaseline = false;
        // The set is replaced, not merged, so a session that ends drops out, and a later session
        // reusing its id alerts again.
        _rdpSessions = now.Select(s => s.Id).ToHashSet();
    }

    /// <summary>
    /// True until the first CheckRemoteDesktop call has run.
    /// </summary>
    private bool _rdpBaseline = true;
    private HashSet<int> _rdpSessions = new();

    // ---- what "normal" looks like right now ----

    /// <summary>
    /// The name servers in use right now, across every adapter that's up.
    /// Null when there are none at all, which usually means there's no
    /// network - and "no network" is not a change worth announcing.
    /// </summary>
    internal static string? DnsServers()
    {
        // Only adapters that are up and not loopback count. All IPv4 addresses are kept; IPv6
        // addresses are kept only when not site-local.
        var servers = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().DnsAddresses)
            .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || !a.IsIPv6SiteLocal)
            .Select(a => a.ToString())
            .Distinct()
            .OrderBy(a => a)
            .ToArray();

        // The list is made distinct and sorted before joining, so the same servers, reported in
        // another order or by two adapters, give the same string.
        return servers.Length == 0 ? null : string.Join(", ", servers);
    }

    private static string? Proxy()
    {
        // Manual proxy and auto-config script are both ways of silently
        // rerouting browsing, so both count as "proxy settings".
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
        // A missing key gives null, which Compare ignores.
        if (key is null)
        {
            return null;
        }

        // ProxyEnable defaults to 0 when absent, which counts as no manual proxy.
        var enabled = Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 0;
        var server = key.GetValue("ProxyServer") as string;
        var script = key.GetValue("AutoConfigURL") as string;

        // The result reads "no proxy", or "proxy" plus the server, followed by ", script" and the
        // script location when one is set. A change in either part changes the string.
        return (enabled ? $"proxy {server}" : "no proxy") +
               (string.IsNullOrEmpty(script) ? "" : $", script {script}");
    }

    /// <summary>
    /// The hosts file, found under the Windows system directory.
    /// </summary>
    private static readonly string HostsPath = Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts");

    private static string? HostsHash()
    {
        try
        {
            // Uppercase hex of the file's SHA-256. An unreadable file gives null, so a moment when
            // it can't be read doesn't count as a change.
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(HostsPath)));
        }
        catch
        {
            return null;
        }
    }

    // ---- Remote Desktop, read from Terminal Services ----

    private sealed record RdpSession(int Id, string User, string? Client);

    /// <summary>
    /// These are Terminal Services calls; every buffer they hand back is released with
    /// WTSFreeMemory.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessions", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [System.Runtime.InteropServices.DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int infoClass, out IntPtr buffer, out int bytes);

    [System.Runtime.InteropServices.DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>
    /// Mirrors WTS_SESSION_INFO: session id, pointer to the station name, then connection state.
    /// Marshal.SizeOf gives the stride between array entries, 24 bytes in a 64-bit process and 12
    /// in a 32-bit one.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    /// <summary>
    /// WTS_INFO_CLASS values for the user name, the client address and the client protocol type.
    /// </summary>
    private const int WtsUserName = 5;
    private const int WtsClientAddress = 14;
    private const int WtsClientProtocolType = 16; // 0 console, 2 RDP

    private static List<RdpSession> RemoteDesktopSessions()
    {
        var result = new List<RdpSession>();

        // IntPtr.Zero means the local server; reserved must be 0 and version 1. On failure no
        // buffer is returned, so there is nothing to free.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var count))
        {
            return result;
        }

        try
        {
            var size = System.Runtime.InteropServices.Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var info = System.Runtime.InteropServices.Marshal.PtrToStructure<WTS_SESSION_INFO>(buffer + i * size);
                if (info.State != 0)
                {
                    continue; // only sessions somebody is actually logged into
                }

                // QueryShort gives -1 on failure, which is skipped just like a console session;
                // only protocol 2 is kept.
                if (QueryShort(info.SessionId, WtsClientProtocolType) != 2)
                {
                    continue;
                }

                result.Add(new RdpSession(
                    info.SessionId,
                    QueryString(info.SessionId, WtsUserName),
                    ClientAddress(info.SessionId)));
            }
        }
        finally
        {
            // Freed only after the loop, once the session ids have been copied out.
            WTSFreeMemory(buffer);
        }

        return result;
    }

    private static string? ClientAddress(int session)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, WtsClientAddress, out var buffer, out _))
        {
            return null;
        }

        try
        {
            // Only IPv4 (address family 2) is decoded. Other families give null, which the alert
            // shows as an unknown address.
            if (System.Runtime.InteropServices.Marshal.ReadInt32(buffer) != 2) // AF_INET
            {
                return null;
            }

            // The address follows a port (2 bytes), at offset 4.
            var bytes = new byte[4];
            // Offset 6 is the 4-byte family field plus 2 skipped bytes. The next 4 bytes are the
            // IPv4 address in order.
            System.Runtime.InteropServices.Marshal.Copy(buffer + 4 + 2, bytes, 0, 4);
            return new System.Net.IPAddress(bytes).ToString();
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static string? QueryString(int session, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out var buffer, out _))
        {
            return null;
        }

        try
        {
            // A null from a failed query reaches RdpSession.User, and the alert treats it like an
            // empty name.
            return System.Runtime.InteropServices.Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static int QueryShort(int session, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out var buffer, out _))
        {
            return -1;
        }

        try
        {
            // The protocol type is a 16-bit value at the start of the buffer.
            return System.Runtime.InteropServices.Marshal.ReadInt16(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    public void Dispose()
    {
        // Cancel wakes Run's wait. The join gives up after 3 seconds without stopping the thread.
        _stop.Cancel();
        _thread.Join(TimeSpan.FromSeconds(3));
    }
}
