/*
 * Holds a WinDivert network-layer handle, opened with one of two filters chosen by firewall mode,
 * and a background thread that runs ReceiveLoop on it. Apply passes the mode and key lists to the
 * decider, then under a lock starts, stops or reopens the handle so it matches the mode. Failures
 * to start are reported through Error instead of being thrown. Application keys stay in _asked
 * while a question is open and leave it through Answered.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Sluice.Core.Limits;
using Sluice.Core.Network;
using Sluice.Core.Traffic;

namespace Sluice.Core.Firewall;

/// <summary>
/// Decides connections by reading the packets that make them: the first thing an outbound TCP
/// connection sends and anything an application sends over UDP, while the users are asked, and
/// all non-loopback traffic while the host is locked down. It opens a WinDivert <i>network</i>
/// layer handle of its own, apart from the one the download limiter holds.
///
/// Questions are keyed on the application rather than on the connection, so a program waiting
/// on an answer is asked about once, not once for every packet it sends.
/// </summary>
public sealed partial class WinDivertPacketGate(ProcessResolver resolver) : IDisposable
{
    /// <summary>The WinDivert priority the gate's handle is opened at.</summary>
    private const short Priority = 100;

    /// <summary>
    /// What is asked about: the connections a program makes, and the datagrams it sends without
    /// ever connecting. Outbound only - a reply to something permitted is the permitted thing.
    /// </summary>
    private const string AskFilter = "outbound and !loopback and ((tcp and tcp.Syn and !tcp.Ack) or udp)";

    /// <summary>
    /// What is taken <i>in lockdown</i>: loopback is left alone - the host's services talking to
    /// each other are not ours to decide - and every other TCP or UDP packet is taken.
    /// <c>!loopback</c> without a direction clause carries every packet in its branch, so inbound
    /// is ours to judge too.
    /// </summary>
    private const string LockdownFilter = "!loopback and (tcp or udp)";

    private readonly ProcessResolver _resolver = resolver;
    /// <summary>
    /// Holds InvalidHandle whenever the gate is not running; Stop resets it after closing.
    /// </summary>
    private nint _handle = WinDivertNative.InvalidHandle;
    private Thread? _receiver;
    /// <summary>
    /// Volatile so a write from one thread is seen by others without taking the lifecycle lock.
    /// </summary>
    private volatile bool _running;
    private readonly object _lifecycle = new();
    /// <summary>
    /// The mode whose filter the open handle uses; Off once stopped, so Apply can tell when a
    /// reopen is needed.
    /// </summary>
    private FirewallMode _openMode;

    /// <summary>Every application with something waiting on an answer, by key.</summary>
    private readonly ConcurrentDictionary<string, byte> _asked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Local ports to the programs that own them.</summary>
    private readonly PortOwnerTable _ports = new();

    public GateDecider Decider { get; } = new();

    public event Action<ConnectionRequest>? ConnectionRequested;

    /// <summary>
    /// Set when a start fails and cleared by a successful start; Stop leaves it as it is.
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>Lets a key be asked about again. Called once an answer has been made and the
    /// answer is in the decider, so the next packet from that program is decided rather than held.</summary>
    public void Answered(string appKey) => _asked.TryRemove(appKey, out _);

    /// <summary>Sets what is allowed and blocked at any of the modes, and decides whether the
    /// gate is sitting on packets at all.</summary>
    public void Apply(FirewallMode mode, IEnumerable<string> allowedKeys, IEnumerable<string> blockedKeys)
    {
        // The decider is updated before and outside the lock, so it takes the new lists even when
        // the handle is left open.
        Decider.Configure(mode, allowedKeys, blockedKeys);
        lock (_lifecycle)
        {
            // Ask and lockdown are different filters, so changing between them reopens.
            if (_running && _openMode != mode)
                Stop();
            // Example: running in Ask, Apply with Lockdown stops then reopens with the lockdown
            // filter; Apply with Off only stops.
            if (mode is not FirewallMode.Off && !_running)
                Start(mode);
        }
    }

    private void Start(FirewallMode mode)
    {
        // Without the driver nothing is opened and _running stays false, so a later Apply tries
        // again.
        if (!WinDivertDownloadLimiter.IsInstalled(out var reason))
        {
            Error = reason?.Replace("Download limits", "Ask-to-connect and Lockdown");
            return;
        }

        _handle = WinDivertNative.WinDivertOpen(
            mode is FirewallMode.Lockdown ? LockdownFilter : AskFilter,
            WinDivertNative.LayerNetwork, Priority, 0);
        if (_handle == WinDivertNative.InvalidHandle)
        {
            // The text comes from the last Win32 error, read straight after the failed open.
            Error = "Couldn't start the connection gate: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return;
        }

        Error = null;
        _openMode = mode;
        // Set before the thread starts, so the receiver thread begins with it already true.
        _running = true;
        _receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = "Sluice gate", Priority = ThreadPriority.AboveNormal };
        _receiver.Start();
    }

    private void Stop()
    {
        // Cleared first, then the handle is shut down so a blocked receive can return; the join
        // waits at most two seconds before closing.
        _running = false;
        WinDivertNative.WinDivertShutdown(_handle, WinDivertNative.ShutdownBoth);
        _receiver?.Join(TimeSpan.FromSeconds(2));
        WinDivertNative.WinDivertClose(_handle);
        _handle = WinDivertNative.InvalidHandle;
        _openMode = FirewallMode.Off;
    }

    /// <summary>Whether WinDivert marked the packet as leaving the host.</summary>
    private static unsafe bool IsOutbound(WinDivertNative.Address address) => (address.Flags & WinDivertNative.AddressOutbound) != 0;

    public void Dispose()
    {
        lock (_lifecycle)
            if (_running)
                Stop();
    }
}
