/*
 * Shapes one direction of traffic with a WinDivert network-layer handle. Apply hands the per-app
 * rates and shared pools to a DownloadShaper, and opens the handle while anything is limited and
 * closes it when nothing is. The receive thread finds each packet's owner from its local port,
 * asks the shaper, and sends the packet at once, after its delay on a timer, or not at all.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Sluice.Core.Network;
using Sluice.Core.Traffic;

namespace Sluice.Core.Limits;

/// <summary>Holds one direction's packets to the rates the shaper decides.</summary>
public sealed class WinDivertDownloadLimiter(ProcessResolver resolver, bool isUpload) : IDisposable
{
    private const short Priority = 200;
    private const int MaxPacket = 65_535;

    private readonly DownloadShaper _shaper = new();
    private readonly PortOwnerTable _ports = new();
    private readonly object _lifecycle = new();
    private nint _handle = WinDivertNative.InvalidHandle;
    private Thread? _receiver;
    private volatile bool _running;

    public string? Error { get; private set; }

    /// <summary>Whether the active packet driver's files sit beside the program; the reason when not.</summary>
    public static bool IsInstalled(out string? reason)
    {
        var driver = PacketDriver.Active;
        var missing = new[] { driver.Dll, driver.Sys }.Where(f => !File.Exists(Path.Combine(AppContext.BaseDirectory, f))).ToList();
        reason = missing.Count == 0 ? null : $"Download limits need {string.Join(" and ", missing)} beside Sluice. Reinstall Sluice to restore them.";
        return missing.Count == 0;
    }

    public void Apply(IReadOnlyDictionary<string, long> limits, IReadOnlyList<SharedBudget> shared)
    {
        _shaper.SetLimits(limits);
        _shaper.SetShared(shared);
        lock (_lifecycle)
        {
            if (_shaper.HasLimits && !_running) Start();
            else if (!_shaper.HasLimits && _running) Stop();
        }
    }

    private void Start()
    {
        if (!IsInstalled(out var reason)) { Error = reason; return; }
        var filter = (isUpload ? "outbound" : "inbound") + " and !loopback and (tcp or udp)";
        _handle = WinDivertNative.WinDivertOpen(filter, WinDivertNative.LayerNetwork, Priority, 0);
        if (_handle == WinDivertNative.InvalidHandle)
        {
            Error = "Couldn't start download limits: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return;
        }
        Error = null;
        _running = true;
        _receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = isUpload ? "Sluice upload shaper" : "Sluice download shaper" };
        _receiver.Start();
    }

    private void Stop()
    {
        _running = false;
        WinDivertNative.WinDivertShutdown(_handle, WinDivertNative.ShutdownBoth);
        _receiver?.Join(TimeSpan.FromSeconds(2));
        WinDivertNative.WinDivertClose(_handle);
        _handle = WinDivertNative.InvalidHandle;
    }

    private unsafe void ReceiveLoop()
    {
        var handle = _handle;
        var buffer = new byte[MaxPacket];
        var clock = Stopwatch.StartNew();
        while (_running)
        {
            uint length;
            WinDivertNative.Address address;
            fixed (byte* p = buffer)
                if (!WinDivertNative.WinDivertRecv(handle, p, (uint)buffer.Length, out length, out address)) continue;

            var packet = buffer.AsSpan(0, (int)length);
            string? key = null;
            if (PacketHeaders.TryReadPorts(packet, out var ports)
                && _ports.Owner(ports.Protocol, isUpload ? ports.SourcePort : ports.DestinationPort) is { } pid)
                key = resolver.Resolve(pid)?.Key;

            var (verdict, delay) = _shaper.Decide(key, (int)length, clock.Elapsed.TotalSeconds);
            if (verdict == PacketVerdict.Pass) Send(handle, packet, address);
            else if (verdict == PacketVerdict.Delay)
            {
                var copy = packet.ToArray();
                _ = Task.Delay(TimeSpan.FromSeconds(delay)).ContinueWith(_ => { if (_running) Send(handle, copy, address); });
            }
        }
    }

    private static unsafe void Send(nint handle, ReadOnlySpan<byte> packet, WinDivertNative.Address address)
    {
        fixed (byte* p = packet)
            WinDivertNative.WinDivertSend(handle, p, (uint)packet.Length, out _, in address);
    }

    public void Dispose()
    {
        lock (_lifecycle)
            if (_running) Stop();
    }
}
