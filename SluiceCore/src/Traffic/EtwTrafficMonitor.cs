/*
 * Runs a kernel TCP/IP trace session and forwards every send and receive event as a byte count.
 * Start checks elevation, opens the named session, attaches eight handlers and only then runs
 * event processing on a background thread. Each event goes through Count to the aggregator by pid
 * and, when a tracker was given, to the tracker by remote endpoint. Dispose stops the session,
 * which ends processing, then waits for the thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace Sluice.Core.Traffic;

/// <summary>
/// One ETW realtime session on the kernel TCP/IP provider;
/// a failed start is a normal outcome (not elevated, session taken), not a crash.
/// </summary>
public sealed class EtwTrafficMonitor : IDisposable
{
    public const string SessionName = "Sluice-Network";

    /// <summary>
    /// IP protocol numbers, stored with each endpoint count.
    /// </summary>
    private const byte Tcp = 6, Udp = 17;
    private readonly TrafficAggregator _aggregator;
    private readonly ConnectionTracker? _connections;
    private TraceEventSession? _session;
    private Thread? _thread;

    public EtwTrafficMonitor(TrafficAggregator aggregator, ConnectionTracker? connections = null)
    {
        _aggregator = aggregator;
        _connections = connections;
    }

    public string? Error { get; private set; }

    public bool Start()
    {
        if (TraceEventSession.IsElevated() != true)
        {
            Error = "Sluice needs to run as administrator to see network traffic.";
            return false;
        }

        try
        {
            _session = new TraceEventSession(SessionName) { StopOnDispose = true };
            _session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
        }
        catch (Exception ex)
        {
            Error = $"Couldn't start network monitoring: {ex.Message}";
            // Releases a session that was created but couldn't enable the provider, so a later
            // Start can reuse the name.
            _session?.Dispose();
            _session = null;
            return false;
        }

        var kernel = _session.Source.Kernel;
        // Receives count as down and sends as up; daddr and dport are taken as the remote endpoint
        // in both directions.
        kernel.TcpIpRecv       += d => Count(d.ProcessID, d.daddr, d.dport, Tcp, d.size, 0);
        kernel.TcpIpRecvIPV6   += d => Count(d.ProcessID, d.daddr, d.dport, Tcp, d.size, 0);
        kernel.UdpIpRecv       += d => Count(d.ProcessID, d.daddr, d.dport, Udp, d.size, 0);
        kernel.UdpIpRecvIPV6   += d => Count(d.ProcessID, d.daddr, d.dport, Udp, d.size, 0);
        kernel.TcpIpSend       += d => Count(d.ProcessID, d.daddr, d.dport, Tcp, 0, d.size);
        kernel.TcpIpSendIPV6   += d => Count(d.ProcessID, d.daddr, d.dport, Tcp, 0, d.size);
        kernel.UdpIpSend       += d => Count(d.ProcessID, d.daddr, d.dport, Udp, 0, d.size);
        kernel.UdpIpSendIPV6   += d => Count(d.ProcessID, d.daddr, d.dport, Udp, 0, d.size);

        // The thread captures this local because Dispose sets the field to null.
        var session = _session;
        _thread = new Thread(() =>
        {
            // Process blocks until the session stops; an exception ends the thread and is reported
            // through Error instead of escaping.
            try { session.Source.Process(); }
            catch (Exception ex) { Error = $"Network monitoring stopped: {ex.Message}"; }
        })
        {
            IsBackground = true,
            Name = "Sluice ETW",
        };
        _thread.Start();
        Error = null;
        return true;
    }

    private void Count(int pid, System.Net.IPAddress remote, int remotePort, byte protocol,
        int down, int up)
    {
        _aggregator.Add(pid, down, up);
        _connections?.Add(pid, remote, remotePort, protocol, down, up);
    }

    public void Dispose()
    {
        _session?.Dispose();
        // The join waits at most two seconds, so Dispose returns even if processing hasn't
        // finished.
        _thread?.Join(TimeSpan.FromSeconds(2));
        _session = null;
    }
}
