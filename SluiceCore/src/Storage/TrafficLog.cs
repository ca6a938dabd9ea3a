/*
 * The journal between the live traffic and the database. Record folds each sample's bytes per app
 * and hour, and each batch of connection deltas, into pending totals under one lock; Flush writes
 * the apps, usage and connections in one go and raises Flushed. Pending answers what has not been
 * written yet, so a data cap can count it. Log writes one activity line at once. Apps that are
 * incognito are not recorded at all.
 */
using Sluice.Core.Traffic;

namespace Sluice.Core.Storage;

/// <summary>Usage, connections and activity on their way into <see cref="SluiceDatabase"/>.</summary>
public sealed class TrafficLog(SluiceDatabase db, Func<string, bool>? isIncognito = null)
{
    private readonly object _gate = new();
    private Dictionary<(string Key, long Hour), (long Down, long Up)> _usage = new();
    private Dictionary<string, AppIdentity> _apps = new();
    private List<(long Hour, ConnectionDelta Delta)> _connections = new();

    public SluiceDatabase Database => db;

    /// <summary>Raised after each flush, once the pending totals are in the database.</summary>
    public event Action? Flushed;

    /// <summary>Adds one sample's raw bytes to the hour they were seen in.</summary>
    public void Record(IEnumerable<AppRate> rates, DateTime nowUtc)
    {
        var hour = SluiceDatabase.HourOf(nowUtc);
        lock (_gate)
            foreach (var r in rates.Where(r => r.DownBytes + r.UpBytes > 0 && isIncognito?.Invoke(r.App.Key) != true))
            {
                _usage.TryGetValue((r.App.Key, hour), out var b);
                _usage[(r.App.Key, hour)] = (b.Down + r.DownBytes, b.Up + r.UpBytes);
                _apps[r.App.Key] = r.App;
            }
    }

    /// <summary>Adds a drain of the connection tracker, stamped with the hour it was drained in.</summary>
    public void Record(IEnumerable<ConnectionDelta> deltas, DateTime nowUtc)
    {
        var hour = SluiceDatabase.HourOf(nowUtc);
        lock (_gate)
            foreach (var d in deltas.Where(d => isIncognito?.Invoke(d.App.Key) != true))
            {
                _connections.Add((hour, d));
                _apps[d.App.Key] = d.App;
            }
    }

    /// <summary>Bytes recorded but not yet flushed, for these apps or, with null, for all.</summary>
    public (long Down, long Up) Pending(IReadOnlyCollection<string>? keys)
    {
        lock (_gate)
        {
            var rows = _usage.Where(u => keys is null || keys.Contains(u.Key.Key)).ToList();
            return (rows.Sum(u => u.Value.Down), rows.Sum(u => u.Value.Up));
        }
    }

    /// <summary>Writes everything pending. A failed write keeps nothing: the bytes are lost, not doubled.</summary>
    public void Flush(DateTime nowUtc)
    {
        Dictionary<(string Key, long Hour), (long Down, long Up)> usage;
        Dictionary<string, AppIdentity> apps;
        List<(long Hour, ConnectionDelta Delta)> connections;
        lock (_gate)
        {
            (usage, _usage) = (_usage, new());
            (apps, _apps) = (_apps, new());
            (connections, _connections) = (_connections, new());
        }
        if (apps.Count > 0) db.RecordApps(apps.Values, nowUtc);
        if (usage.Count > 0) db.AddUsage(usage.Select(u => new UsageDelta(u.Key.Key, u.Key.Hour, u.Value.Down, u.Value.Up)));
        foreach (var hour in connections.GroupBy(c => c.Hour))
            db.AddConnections(hour.Select(c => c.Delta), hour.Key);
        Flushed?.Invoke();
    }

    /// <summary>One line of activity, such as "Settings" or "Rule"; a locked database loses the line.</summary>
    public void Log(string kind, string message, string? appKey = null)
    {
        string? name;
        lock (_gate) name = appKey is not null && _apps.TryGetValue(appKey, out var app) ? app.DisplayName : null;
        try { db.AddActivity(new ActivityEntry(DateTime.UtcNow, kind, appKey, name, message)); }
        catch (Exception) { }
    }
}
