/*
 * The gate's receive loop: each packet's owner is found from its local port, the decider judges
 * it, a passed packet is sent on, and the first packet of an application in question raises one
 * ConnectionRequested until Answered lets it be asked again.
 */
using Sluice.Core.Network;

namespace Sluice.Core.Firewall;

public sealed partial class WinDivertPacketGate
{
    private const int MaxPacket = 65_535;

    private unsafe void ReceiveLoop()
    {
        var handle = _handle;
        var buffer = new byte[MaxPacket];
        while (_running)
        {
            uint length;
            WinDivertNative.Address address;
            fixed (byte* p = buffer)
                if (!WinDivertNative.WinDivertRecv(handle, p, (uint)buffer.Length, out length, out address)) continue;

            var packet = buffer.AsSpan(0, (int)length);
            var outbound = IsOutbound(address);
            Traffic.AppIdentity? app = null;
            ushort remotePort = 0;
            byte protocol = 0;
            if (PacketHeaders.TryReadPorts(packet, out var ports))
            {
                protocol = ports.Protocol;
                remotePort = outbound ? ports.DestinationPort : ports.SourcePort;
                if (_ports.Owner(ports.Protocol, outbound ? ports.SourcePort : ports.DestinationPort) is { } pid)
                    app = _resolver.Resolve(pid);
            }

            var verdict = Decider.Decide(app?.Key);
            if (verdict == GateVerdict.Pass)
            {
                fixed (byte* p = buffer)
                    WinDivertNative.WinDivertSend(handle, p, length, out _, in address);
            }
            else if (verdict == GateVerdict.DropAndAsk && app is not null && _asked.TryAdd(app.Key, 0))
            {
                ConnectionRequested?.Invoke(new ConnectionRequest(app,
                    PacketHeaders.RemoteAddress(packet, outbound) ?? "", remotePort, protocol));
            }
        }
    }
}
