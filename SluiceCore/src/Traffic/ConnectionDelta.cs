/*
 * Folds per-packet byte counts by process, remote address, port and protocol, and hands them out
 * in batches. Add runs under a lock; Drain swaps the pending map out under that same lock,
 * resolves each pid to an app, and merges rows that share app, remote text, port and protocol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Sluice.Core.Traffic;

/// <summary>Bytes one app moved over one remote endpoint (and which port), during this drain.</summary>
public sealed record ConnectionDelta(
    AppIdentity App,
    string Remote,
    ushort Port,
    byte Protocol,
    long DownBytes,
    long UpBytes);

/// <summary>
/// Keeps byte counts by (process, remote IP), which the aggregator throws away. ETW hands
/// us the remote endpoint for every packet. Events with the same key are folded together
/// until the next drain.
/// </summary>
public sealed class ConnectionTracker
{
    private readonly object _gate = new();
    private Dictionary<Key, (long Down, long Up)> _pending = new();

    public void Add(int pid, IPAddress remote, int port, byte protocol, long downBytes, long upBytes)
    {
        if (remote is null)
            return;
        if (IPAddress.IsLoopback(remote) || remote.Equals(IPAddress.Any) || remote.Equals(IPAddress.IPv6Any))
            return;

        var key = new Key(pid, remote, (ushort)port, protocol);
        lock (_gate)
        {
            _pending.TryGetValue(key, out var cur);
            _pending[key] = (cur.Down + downBytes, cur.Up + upBytes);
        }
    }

    /// <summary>Deltas since the last drain, with processes resolved (and unresolved ones dropped).</summary>
    public IReadOnlyList<ConnectionDelta> Drain(Func<int, AppIdentity?> resolve)
    {
        Dictionary<Key, (long Down, long Up)> batch;
        lock (_gate)
        {
            // Only the swap is locked; the old map is then read without the lock, since no Add can
            // reach it anymore.
            batch = _pending;
            _pending = new Dictionary<Key, (long, long)>(batch.Count);
        }

        var merged = new Dictionary<(string AppKey, string Remote, ushort Port, byte Protocol), ConnectionDelta>();
        foreach (var (key, bytes) in batch)
        {
            var app = resolve(key.Pid);
            // Bytes of pids that don't resolve are discarded here, not kept for the next drain.
            if (app is null)
                continue;

            // IPv4-mapped IPv6 addresses become IPv4 text so both forms merge. Keying on the app
            // instead of the pid merges further: pids 100 and 200 of one exe receiving 500 and 300
            // bytes from the same TCP endpoint yield one delta with 800 down.
            var remote = key.Remote.IsIPv4MappedToIPv6 ? key.Remote.MapToIPv4().ToString() : key.Remote.ToString();
            var k = (app.Key, remote, key.Port, key.Protocol);
            merged[k] = merged.TryGetValue(k, out var prev)
                ? prev with { DownBytes = prev.DownBytes + bytes.Down, UpBytes = prev.UpBytes + bytes.Up }
                : new ConnectionDelta(app, remote, key.Port, key.Protocol, bytes.Down, bytes.Up);
        }

        return merged.Values.ToList();
    }

    private readonly record struct Key(int Pid, IPAddress Remote, ushort Port, byte Protocol);
}
