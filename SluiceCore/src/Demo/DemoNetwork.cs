/*
 * Simulates per-app traffic for demo mode and obeys the limits set on the same object. Apply
 * stores per-app caps and shared group budgets under a lock. Sample reads that snapshot and gives
 * each running, unblocked demo app a rate that drifts over time. It clamps that rate to the app's
 * cap, scales groups down to their shared budget, and converts the rates to byte counts for the
 * elapsed interval.
 */
using Sluice.Core.Limits;
using Sluice.Core.Settings;
using Sluice.Core.Traffic;

namespace Sluice.Core.Demo;

/// <summary>Traffic source for demo mode — varying rates and respected speed limits.</summary>
public sealed class DemoNetwork : ITrafficSource, ILimitController
{
    /// <summary>
    /// Queried on every Sample, so an app that is blocked disappears from the next sample.
    /// </summary>
    private readonly Func<IEnumerable<string>> _blockedKeys;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced as a whole in Apply rather than edited, so Sample can take the reference under the
    /// lock and read it outside.
    /// </summary>
    private Dictionary<string, (long? Down, long? Up)> _limits = new();
    private IReadOnlyList<SharedBudget> _down = [];
    private IReadOnlyList<SharedBudget> _up = [];

    public DemoNetwork(Func<IEnumerable<string>> blockedKeys)
    {
        _blockedKeys = blockedKeys;
        Connections = new ConnectionTracker();
    }

    public string? Error => null;
    public string? UploadError => null;
    public string? DownloadError => null;
    public bool UsesPacketDriver => false;
    public ConnectionTracker Connections { get; }
    public event Action? StatusChanged;

    public AppIdentity? Resolve(int pid) => null;

    public void Start()
    {
    }

    public void Apply(bool enabled, IEnumerable<AppLimitSetting> limits, LimitLadder ladder,
        PriorityShare? share = null, IEnumerable<AppGroup>? groups = null)
    {
        // With limits disabled, the lists are empty and priority is null, which clears every cap
        // and budget.
        var list = enabled ? limits.Where(l => LimitSteps.IsLimited(l.Step)).ToList() : [];
        var groupList = enabled && groups != null ? groups.ToList() : [];
        var priority = enabled ? share : null;
        lock (_gate)
        {
            _limits = list.ToDictionary(l => l.Key, l => (ladder.DownBytesPerSecond(l.Step), ladder.UpBytesPerSecond(l.Step)));
            _down = SharedBudgets.For(true, priority, groupList, ladder);
            _up = SharedBudgets.For(false, priority, groupList, ladder);
        }
        StatusChanged?.Invoke();
    }

    public IReadOnlyList<AppRate> Sample(double elapsedSeconds, DateTime nowUtc)
    {
        Dictionary<string, (long? Down, long? Up)> limits;
        IReadOnlyList<SharedBudget> down, up;
        lock (_gate)
        {
            limits = _limits;
            down = _down;
            up = _up;
        }

        var blocked = _blockedKeys().ToHashSet();
        // Seconds since the Unix epoch drive the waves, so rates follow the clock rather than how
        // often Sample is called.
        var t = (nowUtc - DateTime.UnixEpoch).TotalSeconds;

        var rates = new List<(AppIdentity App, double Down, double Up)>();
        for (var i = 0; i < DemoData.Apps.Count; i++)
        {
            var app = DemoData.Apps[i];
            if (!app.Running || blocked.Contains(app.App.Key)) continue;

            // Offsets i and i + 20 let download and upload drift independently.
            var downWave = Wave(t, i);
            var upWave = Wave(t, i + 20);
            var downRate = app.DownPerSecond * downWave;
            var upRate = app.UpPerSecond * upWave;

            if (limits.TryGetValue(app.App.Key, out var cap))
            {
                // Held is between 0.93 and 0.97, so a capped rate stays under its limit. For
                // example, a 1,000,000 B/s cap gives at most 970,000 B/s.
                if (cap.Down is { } d) downRate = Math.Min(downRate, d * Held(t, i));
                if (cap.Up is { } u) upRate = Math.Min(upRate, u * Held(t, i + 7));
            }

            rates.Add((app.App, downRate, upRate));
        }

        // Shared group budgets cap the combined rate of every member, like the real pipe does.
        Share(rates, down, t, (r, v) => r with { Down = v }, r => r.Down);
        Share(rates, up, t, (r, v) => r with { Up = v }, r => r.Up);

        // Negative elapsed time counts as zero, so byte counts never go negative.
        elapsedSeconds = Math.Max(0, elapsedSeconds);
        return rates.Select(r => new AppRate(r.App, r.Down, r.Up, nowUtc,
            (long)(r.Down * elapsedSeconds),
            (long)(r.Up * elapsedSeconds))).ToList();
    }

    private static void Share(List<(AppIdentity App, double Down, double Up)> rates,
        IReadOnlyList<SharedBudget> budgets, double t,
        Func<(AppIdentity App, double Down, double Up), double, (AppIdentity App, double Down, double Up)> set,
        Func<(AppIdentity App, double Down, double Up), double> get)
    {
        foreach (var budget in budgets)
        {
            var members = Enumerable.Range(0, rates.Count).Where(i => budget.Covers(rates[i].App.Key)).ToList();
            var combined = members.Sum(i => get(rates[i]));
            var cap = budget.BytesPerSecond * Held(t, budget.Id.Length);
            // Budgets that are not exceeded, or whose members send nothing, are skipped, which
            // also avoids dividing by zero.
            if (combined <= cap || combined <= 0) continue;
            foreach (var i in members)
                rates[i] = set(rates[i], get(rates[i]) * cap / combined);
        }
    }

    /// <summary>
    /// Ranges from 0.56 to 1.0 of the base rate.
    /// </summary>
    internal static double Wave(double t, int i) =>
        0.78 + 0.16 * Math.Sin(t / (6.5 + i * 0.7) + i * 1.3) + 0.06 * Math.Sin(t / (1.9 + i * 0.17) + i * 2.1);

    /// <summary>Limits hold slightly under the cap in demo so charts look honest.</summary>
    private static double Held(double t, int i) => 0.93 + 0.04 * Math.Sin(t / (3.1 + i * 0.3));

    public void Dispose()
    {
    }
}
