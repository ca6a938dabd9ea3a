/*
 * Maps a protocol and local port to the owning process id, built from the IP Helper extended TCP
 * and UDP tables for both IPv4 and IPv6. Owner rebuilds the map when it is more than a second old.
 * On a miss it rebuilds again at most once per quarter second, so new binds are seen without a
 * rebuild per packet. Refresh fills a new dictionary and swaps the volatile reference, so
 * lock-free readers see either the whole old map or the whole new one.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Sluice.Core.Network;

/// Which process owns a local TCP or UDP port, so we can tell whose packet we're looking at.
public sealed class PortOwnerTable
{
    public const byte Tcp = 6;
    public const byte Udp = 17;

    private const int AfInet = 2, AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const int UdpTableOwnerPid = 1;
    private const uint ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Frequency ticks make one second, so this is 250 ms and StaleAfterTicks is 1 s.
    /// </summary>
    private static readonly long MinRefreshGapTicks = System.Diagnostics.Stopwatch.Frequency / 4;
    private static readonly long StaleAfterTicks = System.Diagnostics.Stopwatch.Frequency;

    /// <summary>
    /// A dictionary is never changed after it is published here; Refresh always builds and assigns
    /// a new one.
    /// </summary>
    private volatile Dictionary<int, int> _owners = new();
    private long _lastRefresh;

    /// The pid bound to this port at the best moment we know about. Null if it isn't bound to anything.
    public int? Owner(byte protocol, ushort localPort)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // _lastRefresh starts at 0, so the first call always refreshes.
        if (now - _lastRefresh > StaleAfterTicks) Refresh();

        if (_owners.TryGetValue(Key(protocol, localPort), out var pid)) return pid;

        // New binds only show up on the next refresh, so pay for one now — but not per packet.
        if (now - _lastRefresh > MinRefreshGapTicks)
        {
            Refresh();
            if (_owners.TryGetValue(Key(protocol, localPort), out pid)) return pid;
        }
        return null;
    }

    public void Refresh()
    {
        // Rows are written in the order below, so when the same key appears more than once the
        // last row wins; for example, a port bound under both IPv4 and IPv6 keeps the IPv6 row's
        // pid.
        var fresh = new Dictionary<int, int>(_owners.Count + 64);
        // The numbers are each row's size in bytes and the byte offsets of the local port and the
        // owning pid inside that row.
        ReadTcp(AfInet, 24, 8, 20, fresh);
        ReadTcp(AfInet6, 56, 20, 52, fresh);
        ReadUdp(AfInet, 12, 4, 8, fresh);
        ReadUdp(AfInet6, 28, 20, 24, fresh);
        _owners = fresh;
        _lastRefresh = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// The protocol sits above bit 16 and the port fills the low 16 bits; TCP port 443 gives (6
    /// &lt;&lt; 16) | 443 = 393659.
    /// </summary>
    internal static int Key(byte protocol, ushort port) => (protocol << 16) | port;

    private static void ReadTcp(int family, int rowSize, int portOffset, int pidOffset, Dictionary<int, int> map)
        => Read(family, rowSize, portOffset, pidOffset, Tcp, map,
            (nint buffer, ref int size) => GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidAll, 0));

    private static void ReadUdp(int family, int rowSize, int portOffset, int pidOffset, Dictionary<int, int> map)
        => Read(family, rowSize, portOffset, pidOffset, Udp, map,
            (nint buffer, ref int size) => GetExtendedUdpTable(buffer, ref size, false, family, UdpTableOwnerPid, 0));

    private delegate uint TableReader(nint buffer, ref int size);

    private static void Read(int family, int rowSize, int portOffset, int pidOffset, byte protocol,
        Dictionary<int, int> map, TableReader reader)
    {
        var size = 0;
        // A call with a null buffer only reports the size it needs. If the size stays 0, the loop
        // never runs and this table adds nothing.
        reader(0, ref size);
        // At most three tries: each insufficient-buffer result updates size, frees the old buffer
        // in finally, and tries again with a larger one.
        for (var attempt = 0; attempt < 3 && size > 0; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var status = reader(buffer, ref size);
                if (status == ErrorInsufficientBuffer) continue; // grew between the two calls
                // Any other error leaves the map without this table's rows.
                if (status != 0) break;

                // The table starts with a 32-bit row count, and the fixed-size rows follow from
                // byte 4.
                var count = Marshal.ReadInt32(buffer);
                var row = buffer + 4;
                for (var i = 0; i < count; i++, row += rowSize)
                {
                    var port = PortFromTable((uint)Marshal.ReadInt32(row, portOffset));
                    var pid = Marshal.ReadInt32(row, pidOffset);
                    map[Key(protocol, port)] = pid;
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            // Reached only after a successful read, so the rows are taken once.
            break;
        }
    }

    /// The table holds ports in network byte order with the bytes the other way round.
    internal static ushort PortFromTable(uint value) => (ushort)(((value & 0xFF) << 8) | ((value >> 8) & 0xFF));

    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern uint GetExtendedTcpTable(nint table, ref int size, bool sort, int family, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern uint GetExtendedUdpTable(nint table, ref int size, bool sort, int family, int tableClass, uint reserved);
}
