/*
 * Reads the IPv4 neighbour table through the IP Helper API, and formats and classifies hardware
 * addresses as text such as "aa:bb:cc:dd:ee:ff".
 */
using System.Net;
using System.Runtime.InteropServices;

namespace Sluice.Core.Network;

/// <summary>The addresses this PC has heard answer on its networks, with their hardware addresses.</summary>
public static class ArpTable
{
    /// <summary>One neighbour: its address, its hardware address and whether the entry was set by hand.</summary>
    public sealed record Entry(IPAddress Address, string Mac, bool IsStatic);

    private const int MibIpNetTypeInvalid = 2, MibIpNetTypeStatic = 4;
    private const uint ErrorInsufficientBuffer = 122;

    /// <summary>Lower-case, colon-separated, e.g. "aa:bb:cc:dd:ee:ff".</summary>
    public static string FormatMac(ReadOnlySpan<byte> mac) => string.Join(":", mac.ToArray().Select(b => b.ToString("x2")));

    /// <summary>A locally administered address (second bit of the first byte), as phones and PCs make up for privacy.</summary>
    public static bool IsRandomised(string mac) =>
        mac.Length >= 2 && int.TryParse(mac[..2], System.Globalization.NumberStyles.HexNumber, null, out var first) && (first & 0x02) != 0;

    /// <summary>Every valid entry with a hardware address; empty where the table can't be read.</summary>
    public static IReadOnlyList<Entry> Read()
    {
        var result = new List<Entry>();
        var size = 0;
        if (GetIpNetTable(0, ref size, false) != ErrorInsufficientBuffer || size == 0) return result;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetIpNetTable(buffer, ref size, true) != 0) return result;
            // MIB_IPNETROW: index (4), physical length (4), 8 bytes of address, IPv4 address (4), type (4).
            var count = Marshal.ReadInt32(buffer);
            for (var i = 0; i < count; i++)
            {
                var row = buffer + 4 + i * 24;
                var length = Math.Min(8, Marshal.ReadInt32(row, 4));
                var type = Marshal.ReadInt32(row, 20);
                if (length != 6 || type == MibIpNetTypeInvalid) continue;
                var mac = new byte[6];
                Marshal.Copy(row + 8, mac, 0, 6);
                if (mac.All(b => b == 0) || mac.All(b => b == 0xFF)) continue;
                var ip = new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(row, 16)));
                result.Add(new Entry(ip, FormatMac(mac), type == MibIpNetTypeStatic));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return result;
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpNetTable(nint table, ref int size, bool order);
}
