/*
 * Collects byte counts per process ID from producer threads and turns them into per-app speeds on
 * each Sample call. Add accumulates into a pending dictionary under a lock. Sample swaps that
 * dictionary with a spare, folds the swapped-out counts by app key through the resolver, and
 * blends them into a persistent per-app entry. Entries live across samples and are dropped after
 * five minutes without traffic. Only the producer side is locked, so Sample must not run on two
 * threads at once.
 */
namespace Sluice.Core.Traffic;

/// <summary>
/// Turns per-PID byte counts into one rate per program.
///
/// Split out of <see cref="EtwTrafficMonitor"/> because nothing here needs a kernel:
/// folding samples and smoothing them are tested as plain values without a machine
/// recording traffic.
/// </summary>
public sealed class TrafficAggregator
{
    /// <summary>
    /// How long an app with no traffic stays listed at zero.
    /// </summary>
    public static readonly TimeSpan IdleRetention = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Weight given to the new sample for an app that was already moving: rate = 0.6 × new + 0.4 ×
    /// old, so old 1000 and new 2000 give 1600.
    /// </summary>
    private const double Smoothing = 0.6;
    private readonly Func<int, AppIdentity?> _resolve;
    private readonly object _gate = new();

    private Dictionary<int, (long Down, long Up)> _pending = [];
    private Dictionary<int, (long Down, long Up)> _spare = [];

    private readonly Dictionary<string, Entry> _apps = [];

    public TrafficAggregator(Func<int, AppIdentity?> resolve) => _resolve = resolve;

    /// <summary>Adds bytes observed for one PID, safe to call from the reader thread.</summary>
    public void Add(int pid, long downBytes, long upBytes)
    {
        lock (_gate)
        {
            // A missing PID leaves b at (0, 0), so the first Add simply stores the counts.
            _pending.TryGetValue(pid, out var b);
            _pending[pid] = (b.Down + downBytes, b.Up + upBytes);
        }
    }

    /// <summary>
    /// Folds the bytes gathered since the previous call into smoothed per-app rates.
    /// A process that has been quiet for <see cref="IdleRetention"/> drops off the list,
    /// so the view shows what is using the network now, not everything since launch.
    /// </summary>
    public IReadOnlyList<AppRate> Sample(double elapsedSeconds, DateTime nowUtc)
    {
        // Swap, then read the other one. The producer threads keep writing to the other
        // dictionary, and both are reused, so nothing is reallocated per sample.
        Dictionary<int, (long Down, long Up)> read;
        lock (_gate)
        {
            read = _pending;
            _pending = _spare;
            _spare = read;
        }

        // Sockets move between PIDs between samples, so fold by app first or one app's
        // speed would be split in two and flicker.
        var byKey = new Dictionary<string, (AppIdentity? App, long Down, long Up)>();
        foreach (var (pid, (down, up)) in read)
        {
            // Bytes from PIDs that resolve to no identity are dropped.
            var identity = _resolve(pid);
            if (identity is null)
            {
                continue;
            }
            byKey.TryGetValue(identity.Key, out var b);
            byKey[identity.Key] = (identity, b.Down + down, b.Up + up);
        }
        // Cleared, not reassigned: the dictionary is about to become the pending one again.
        read.Clear();

        // Guards the divisions below: a zero or negative interval is treated as one millisecond.
        elapsedSeconds = Math.Max(elapsedSeconds, 0.001);

        // An app first seen this sample gets an entry at zero, so it takes its first rate
        // unsmoothed instead of ramping up from 0.
        foreach (var (key, (identity, _, _)) in byKey)
        {
            if (!_apps.ContainsKey(key))
            {
                _apps[key] = new Entry(identity) { LastActiveUtc = nowUtc };
            }
        }

        var snapshot = new List<AppRate>(_apps.Count);
        // Keys are copied first because entries may be removed inside the loop.
        foreach (var key in _apps.Keys.ToList())
        {
            var e = _apps[key];
            // An app with no traffic this sample gets m as (null, 0, 0), so its rate keeps 0.4 of
            // the old value each sample until Settle zeroes it.
            byKey.TryGetValue(key, out var m);
            // An app at rest jumps straight to its new rate; one already moving is smoothed.
            var wasSettled = e.Down == 0 && e.Up == 0;
            // A new entry starts at zero, so 5000 bytes over 2 seconds shows 2500 at once.
            var blend = wasSettled ? 1.0 : Smoothing;
            e.Down = Settle(blend * (m.Down / elapsedSeconds) + (1 - blend) * e.Down);
            e.Up = Settle(blend * (m.Up / elapsedSeconds) + (1 - blend) * e.Up);
            if (m.Down + m.Up > 0)
            {
                // Bytes in this sample mean the app was folded into byKey, so m.App is set for the
                // refresh below.
                e.LastActiveUtc = nowUtc;
                // Refreshed on every active sample.
                e.App = m.App!;
            }
            else if (nowUtc - e.LastActiveUtc > IdleRetention)
            {
                // Forgotten outright, not left at zero.
                _apps.Remove(key);
                // A removed app is also left out of the returned snapshot.
                continue;
            }
            // The raw bytes reported are this sample's folded counts, which are zero for an idle
            // app.
            snapshot.Add(new AppRate(e.App, e.Down, e.Up, e.LastActiveUtc, m.Down, m.Up));
        }
        return snapshot;
    }

    /// <summary>
    /// A rate below one byte a second counts as zero.
    /// </summary>
    private static double Settle(double rate) => rate < 1 ? 0 : rate;

    /// <summary>An app's rate, with the name and last use the idle prune reads.</summary>
    private sealed class Entry(AppIdentity app)
    {
        public AppIdentity App = app;
        public double Down;
        public double Up;
        /// <summary>
        /// Set to the creation time for a new entry, so the idle clock starts when the app is first
        /// seen.
        /// </summary>
        public DateTime LastActiveUtc;
    }
}
