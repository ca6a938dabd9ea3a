namespace Sluice.Core.Network;

/// <summary>The transport protocol and ports of one packet, and whether it opens a TCP connection.</summary>
public readonly record struct PacketPorts(byte Protocol, ushort SourcePort, ushort DestinationPort, bool Syn);
