/*
 * Parses raw IPv4 and IPv6 packet bytes to get the transport ports, the TCP SYN flag and the
 * remote address. TryReadPorts and TryReadInbound both go through TryTransport, which checks the
 * IP header and returns the transport protocol and the header offset, and they read nothing unless
 * it succeeds. RemoteAddress reads the IP header directly and needs no transport header.
 */
using System.Buffers.Binary;
using System.Net;

namespace Sluice.Core.Network;

public static class PacketHeaders
{
    public static bool TryReadPorts(ReadOnlySpan<byte> packet, out PacketPorts ports)
    {
        ports = default;
        if (!TryTransport(packet, out var protocol, out var offset)) return false;
        // Byte 13 of the TCP header holds the flags, and mask 0x12 keeps SYN and ACK. A result of
        // 0x02 means SYN without ACK, which only a connection's opening packet carries; a SYN-ACK
        // (0x12) gives false.
        var syn = protocol == PortOwnerTable.Tcp && packet.Length >= offset + 14 && (packet[offset + 13] & 0x12) == 0x02;
        // The source port comes first and the destination port second; for an outbound packet the
        // source is the local port.
        ports = new PacketPorts(protocol, BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]),
            BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]), syn);
        return true;
    }

    public static string? RemoteAddress(ReadOnlySpan<byte> packet, bool outbound)
    {
        if (packet.Length < 1) return null;

        // The high nibble is the IP version. IPv4 keeps the source address at byte 12 and the
        // destination at 16; IPv6 keeps them at 8 and 24. The remote end is the destination when
        // the packet goes out and the source when it comes in.
        return (packet[0] >> 4) switch
        {
            4 when packet.Length >= 20 => new IPAddress(packet.Slice(outbound ? 16 : 12, 4)).ToString(),
            6 when packet.Length >= 40 => new IPAddress(packet.Slice(outbound ? 24 : 8, 16)).ToString(),
            _ => null
        };
    }

    /// Inbound, the destination port is the local one.
    public static bool TryReadInbound(ReadOnlySpan<byte> packet, out byte protocol, out ushort localPort)
    {
        localPort = 0;
        if (!TryTransport(packet, out protocol, out var offset)) return false;
        // TryTransport has already checked that offset + 4 bytes exist, so this read stays in
        // bounds.
        localPort = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
        return true;
    }

    private static bool TryTransport(ReadOnlySpan<byte> packet, out byte protocol, out int offset)
    {
        protocol = 0;
        offset = 0;
        if (packet.Length < 1) return false;
        switch (packet[0] >> 4)
        {
            case 4:
                if (packet.Length < 20) return false;
                if ((packet[6] & 0x1F) != 0 || packet[7] != 0) return false; // not a fragment
                // IHL counts 32-bit words, so 0x45 gives 5 * 4 = 20 bytes.
                offset = (packet[0] & 0x0F) * 4;
                protocol = packet[9];
                break;
            case 6:
                if (packet.Length < 40) return false;
                offset = 40; // our endpoints sniff plain TCP/UDP; extension headers aren't ours to ride
                // With a fixed offset of 40, a packet that has an extension header reports that
                // header's type here, fails the TCP/UDP test below and is rejected.
                protocol = packet[6];
                break;
            default:
                return false;
        }
        // Four bytes cover both ports; the SYN check needs more and tests its own length.
        return protocol is PortOwnerTable.Tcp or PortOwnerTable.Udp && packet.Length >= offset + 4;
    }
}
