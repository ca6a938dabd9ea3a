/*
 * Finds the devices on this PC's local IPv4 networks: LocalSubnets lists each up interface's own
 * address, mask and gateway; ScanAsync pings every address of those subnets (at most a /24 each)
 * so that the neighbour table fills, then reads that table and names each device by reverse DNS.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Sluice.Core.Storage;

namespace Sluice.Core.Network;

/// <summary>Devices on the networks this PC is on.</summary>
public static class DeviceScanner
{
    /// <summary>One local IPv4 network: this PC's address on it, its mask and its router.</summary>
    public sealed record Subnet(IPAddress Own, IPAddress Mask, IPAddress Gateway);

    private const int PingTimeoutMs = 400, PingsAtOnce = 64, LargestScan = 254;

    public static IReadOnlyList<Subnet> LocalSubnets()
    {
        var result = new List<Subnet>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var props = nic.GetIPProperties();
            var gateway = props.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (gateway is null) continue;
            foreach (var unicast in props.UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
                result.Add(new Subnet(unicast.Address, unicast.IPv4Mask, gateway));
        }
        return result;
    }

    public static async Task<IReadOnlyList<DeviceRow>> ScanAsync()
    {
        var subnets = LocalSubnets();
        var targets = subnets.SelectMany(Hosts).Distinct().ToList();
        using var gate = new SemaphoreSlim(PingsAtOnce);
        await Task.WhenAll(targets.Select(async ip =>
        {
            await gate.WaitAsync();
            try { using var ping = new Ping(); await ping.SendPingAsync(ip, PingTimeoutMs); }
            catch (Exception) { /* no answer is an answer */ }
            finally { gate.Release(); }
        }));

        var inScope = targets.Select(t => t.ToString()).ToHashSet();
        var now = DateTime.UtcNow;
        var rows = new List<DeviceRow>();
        foreach (var entry in ArpTable.Read().Where(e => inScope.Contains(e.Address.ToString())))
        {
            string? name = null;
            try { name = (await Dns.GetHostEntryAsync(entry.Address)).HostName; } catch (Exception) { }
            rows.Add(new DeviceRow(entry.Mac, entry.Address.ToString(), name == entry.Address.ToString() ? null : name, null, now, now));
        }
        return rows;
    }

    /// <summary>The other addresses of a subnet, at most 254.</summary>
    private static IEnumerable<IPAddress> Hosts(Subnet subnet)
    {
        var own = ToUInt(subnet.Own);
        var mask = ToUInt(subnet.Mask);
        var network = own & mask;
        var broadcast = network | ~mask;
        // A network wider than a /24 is scanned only in this PC's own /24.
        var wide = broadcast - network > LargestScan + 1;
        var first = wide ? (own & 0xFFFFFF00) + 1 : network + 1;
        var last = wide ? first + LargestScan - 1 : broadcast - 1;
        for (var a = first; a <= last; a++)
            if (a != own) yield return new IPAddress(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(a)));
    }

    private static uint ToUInt(IPAddress address) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
}

/// <summary>The names of the networks this PC is connected to now.</summary>
public static class ConnectedNetworks
{
    /// <summary>The Wi-Fi network's name and each connected adapter's DNS suffix; empty where none is known.</summary>
    public static IReadOnlyList<string> Names()
    {
        var names = new List<string>();
        try { if (Sluice.Core.Security.Wlan.CurrentConnection() is { } wifi && wifi.Ssid.Length > 0) names.Add(wifi.Ssid); }
        catch (Exception) { /* no Wi-Fi service */ }
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
        {
            var suffix = nic.GetIPProperties().DnsSuffix;
            if (!string.IsNullOrWhiteSpace(suffix)) names.Add(suffix);
        }
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
