/*
 * Chooses for each packet whether to pass, delay or drop it, using token buckets kept per app and
 * per shared pool. SetLimits and SetShared replace the settings and remove buckets that are no
 * longer named. Decide creates a bucket when it is first needed, updates the rate when the
 * settings changed, charges the packet to each bucket that applies, and uses the longest wait. One
 * lock guards all state, so calls from different threads run one at a time.
 */
namespace Sluice.Core.Limits;

/// The pure decision: which apps are limited, and what each packet should cost.
public sealed class DownloadShaper
{
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by app key, while _sharedBuckets is keyed by budget Id. A bucket that stays listed
    /// keeps its state when the settings change.
    /// </summary>
    private readonly Dictionary<string, TokenBucket> _buckets = new();
    private readonly Dictionary<string, TokenBucket> _sharedBuckets = new();
    private IReadOnlyDictionary<string, long> _limits = new Dictionary<string, long>();
    private IReadOnlyList<SharedBudget> _shared = Array.Empty<SharedBudget>();

    /// How long a packet may be held for. Past this it's dropped instead — a stale page helps nobody.
    public const double MaxQueueDelaySeconds = 0.3;

    public void SetLimits(IReadOnlyDictionary<string, long> limits)
    {
        lock (_gate)
        {
            _limits = limits;
            // ToList takes a copy first, because the dictionary can't be changed while its keys
            // are being enumerated.
            foreach (var dropped in _buckets.Keys.Where(k => !limits.ContainsKey(k)).ToList()) _buckets.Remove(dropped);
        }
    }

    /// Every shared pool at once — pools that are no longer listed lose their buckets.
    public void SetShared(IReadOnlyList<SharedBudget> budgets)
    {
        lock (_gate)
        {
            _shared = budgets;
            foreach (var dropped in _sharedBuckets.Keys.Where(id => budgets.All(b => b.Id != id)).ToList())
                _sharedBuckets.Remove(dropped);
        }
    }

    /// The single shared pool — the priority group's global cap layered on whatever each app has.
    /// A null or non-positive rate clears it. Every key is exempt.
    public void SetShared(long? bytesPerSecond, IReadOnlySet<string> exempt)
        => SetShared(bytesPerSecond is > 0
            ? new[] { new SharedBudget("priority", bytesPerSecond.Value, exempt, KeysAreExempt: true) }
            : Array.Empty<SharedBudget>());

    public bool HasLimits
    {
        get { lock (_gate) return _limits.Count > 0 || _shared.Count > 0; }
    }

    /// `bytes` is the whole packet on the wire, headers included — a cap is a connection's speed, not a piece of data.
    public (PacketVerdict Verdict, double DelaySeconds) Decide(string? appKey, int bytes, double nowSeconds)
    {
        // Traffic with no known owner is never shaped.
        if (appKey is null) return (PacketVerdict.Pass, 0);

        lock (_gate)
        {
            // The private bucket polices on its own; every shared pool reserves independently and the packet
            // is sent on the latest of their times — a packet isn't on the wire until the slowest pool lets it.
            List<TokenBucket>? buckets = null;
            if (_limits.TryGetValue(appKey, out var budget))
            {
                // A zero or negative private budget blocks before any bucket is charged.
                if (budget <= 0) return (PacketVerdict.Drop, 0);
                buckets = new() { Bucket(_buckets, appKey, budget, nowSeconds) };
            }
            foreach (var shared in _shared)
            {
                if (!shared.Covers(appKey)) continue;
                if (shared.BytesPerSecond <= 0) return (PacketVerdict.Drop, 0); // a zero budget blocks all the same
                (buckets ??= new()).Add(Bucket(_sharedBuckets, shared.Id, shared.BytesPerSecond, nowSeconds));
            }
            if (buckets is null) return (PacketVerdict.Pass, 0); // this app isn't limited

            var delay = 0.0;
            // Every bucket is charged before the wait is known. If the private bucket asks 0.05 s
            // and a shared one asks 0.2 s, the packet waits 0.2 s.
            foreach (var bucket in buckets) delay = Math.Max(delay, bucket.Reserve(bytes, nowSeconds));

            if (delay <= 0) return (PacketVerdict.Pass, 0);
            if (delay > MaxQueueDelaySeconds)
            {
                // A dropped packet gets its bytes back from every bucket, so a 0.4 s wait drops
                // the packet and takes nothing from any budget.
                foreach (var bucket in buckets) bucket.Refund(bytes);
                return (PacketVerdict.Drop, 0);
            }
            return (PacketVerdict.Delay, delay);
        }
    }

    private static TokenBucket Bucket(Dictionary<string, TokenBucket> buckets, string id, long rate, double nowSeconds)
    {
        // A new bucket starts at nowSeconds. A changed rate goes through SetRate, so the bucket's
        // state carries over.
        if (!buckets.TryGetValue(id, out var bucket)) buckets[id] = bucket = new TokenBucket(rate, nowSeconds);
        else if (bucket.BytesPerSecond != rate) bucket.SetRate(rate, nowSeconds);
        return bucket;
    }
}
