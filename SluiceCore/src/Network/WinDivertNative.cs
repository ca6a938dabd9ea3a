/*
 * The WinDivert 2 user-mode calls this program makes, and the address structure they fill. The
 * library name is routed to the active packet driver's file by PacketDriver's import resolver.
 */
using System.Runtime.InteropServices;

namespace Sluice.Core.Network;

/// <summary>P/Invoke declarations for WinDivert.dll.</summary>
public static class WinDivertNative
{
    public static readonly nint InvalidHandle = -1;
    public const int LayerNetwork = 0;
    public const int ShutdownBoth = 3;

    /// <summary>The Outbound bit of <see cref="Address.Flags"/> (after Layer and Event, and Sniffed).</summary>
    public const uint AddressOutbound = 1u << 17;

    /// <summary>WINDIVERT_ADDRESS: a timestamp, the flag bits, a reserved word and 64 bytes of layer data.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Address
    {
        public long Timestamp;
        public uint Flags;
        public uint Reserved;
        public fixed byte Data[64];
    }

    [DllImport("WinDivert.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern nint WinDivertOpen(string filter, int layer, short priority, ulong flags);

    [DllImport("WinDivert.dll", SetLastError = true)]
    public static extern unsafe bool WinDivertRecv(nint handle, byte* packet, uint packetLength, out uint readLength, out Address address);

    [DllImport("WinDivert.dll", SetLastError = true)]
    public static extern unsafe bool WinDivertSend(nint handle, byte* packet, uint packetLength, out uint writeLength, in Address address);

    [DllImport("WinDivert.dll", SetLastError = true)]
    public static extern bool WinDivertShutdown(nint handle, int how);

    [DllImport("WinDivert.dll", SetLastError = true)]
    public static extern bool WinDivertClose(nint handle);
}
