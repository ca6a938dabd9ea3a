/*
 * Keeps state between ticks so that rules can be evaluated often without rescanning processes or
 * querying the database each time. Evaluate refreshes the running-exe set at most every 5 seconds
 * and the cap totals at most every 30 seconds. It then asks RuleEngine for the active rules and
 * limits, and logs on/off changes against the previous set of rule ids. Finally it compares a
 * key=step signature to report whether the limits changed. The log's Flushed event resets the
 * usage timer so that the next Evaluate re-reads the totals.
 */
using Sluice.Core.Storage;
using Sluice.Core.Traffic;

namespace Sluice.Core.Rules;

/// <summary>
/// Decides which rules are switched on and turns that into per-app speed limits.
/// </summary>
public sealed class RuleRunner
{
    /// <summary>How often the running-process list is refreshed. A rule that starts with an app is at most this late.</summary>
    static readonly TimeSpan ProcessScanInterval = TimeSpan.FromSeconds(5);

    /// <summary>How often a data cap re-reads its total from the log.</summary>
    static readonly TimeSpan UsageCheckInterval = TimeSpan.FromSeconds(30);

    readonly TrafficLog _log;
    readonly Func<HashSet<string>> _runningExeNames;

    HashSet<string> _running = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by rule id. When a check throws, the last stored total for that rule stays in place.
    /// </summary>
    readonly Dictionary<Guid, long> _capUsage = new();
    HashSet<Guid> _activeIds = new();
    /// <summary>
    /// MinValue makes the first Evaluate scan processes and read usage straight away.
    /// </summary>
    DateTime _lastProcessScanUtc = DateTime.MinValue;
    DateTime _lastUsageCheckUtc = DateTime.MinValue;
    /// <summary>
    /// Starts empty, so a first Evaluate that produces no limits returns false.
    /// </summary>
    string _limitsSignature = "";

    /// <summary>Rules that are on now, each with the reason.</summary>
    public IReadOnlyList<ActiveRule> ActiveRules { get; private set; } = Array.Empty<ActiveRule>();

    /// <summary>The limit each app must keep right now, keyed by app key.</summary>
    public IReadOnlyDictionary<string, RuleLimit> Limits { get; private set; } = new Dictionary<string, RuleLimit>();

    /// <summary>Running exe names as of the last scan, lower-case, e.g. <c>chrome.exe</c>.</summary>
    public IReadOnlySet<string> RunningExeNamesNow => _running;

    /// <summary>Raised for each rule that has just switched on.</summary>
    public event Action<ActiveRule>? RuleStarted;

    public RuleRunner(TrafficLog log, Func<HashSet<string>>? runningExeNames = null)
    {
        _log = log;
        _runningExeNames = runningExeNames ?? RunningExeNames;
        // After a flush the next usage check must not wait out its interval.
        _log.Flushed += () => _lastUsageCheckUtc = DateTime.MinValue;
    }

    /// <summary>The bytes a data cap has metered so far this period, logged plus pending.</summary>
    public long CapUsage(Guid ruleId) =>
        _capUsage.GetValueOrDefault(ruleId);

    /// <summary>
    /// Works out the switched-on rules and their limits. Returns <c>true</c> when the limits
    /// changed since the last call.
    /// </summary>
    public bool Evaluate(IReadOnlyList<RuleSetting> rules, IEnumerable<AppIdentity> knownApps, DateTime nowUtc)
    {
        // Example: calls at 0 s, 3 s and 6 s scan at 0 s and 6 s only, and the call at 3 s reuses
        // the earlier set.
        if (nowUtc - _lastProcessScanUtc >= ProcessScanInterval)
        {
            _running = _runningExeNames();
            _lastProcessScanUtc = nowUtc;
        }

        // Schedules and cap periods are defined in local time.
        var localNow = nowUtc.ToLocalTime();

        if (nowUtc - _lastUsageCheckUtc >= UsageCheckInterval)
        {
            RefreshCapUsage(rules, localNow);
            _lastUsageCheckUtc = nowUtc;
        }

        // CapUsage gives 0 for a rule not yet measured, so a new cap stays off until its first
        // usage check.
        var active = RuleEngine.Active(rules, localNow, _running, r => CapUsage(r.Id));
        // Must run before ActiveRules is reassigned, because LogTransitions reads the previous
        // ActiveRules to name the rules that stopped.
        LogTransitions(active);
        ActiveRules = active;

        var limits = RuleEngine.Limits(active, knownApps);
        // Sorted by key so that dictionary order cannot change the text. Only steps are included,
        // so a change of rule name at the same step still returns false.
        var signature = string.Join("|", limits.OrderBy(l => l.Key).Select(l => $"{l.Key}={l.Value.Step}"));
        // Assigned even when unchanged, so rule names and paths stay current.
        Limits = limits;
        if (signature == _limitsSignature) return false;
        _limitsSignature = signature;
        return true;
    }

    /// <summary>Re-reads each data cap's total from the log, logged plus pending, once per check interval.</summary>
    void RefreshCapUsage(IReadOnlyList<RuleSetting> rules, DateTime localNow)
    {
        foreach (var r in rules.Where(r => r.Enabled && r.Kind == RuleKind.DataCap))
        {
            // Null stands for all apps in both the database and the pending totals.
            IReadOnlyCollection<string>? keys = r.AllApps ? null : r.Apps.Select(a => a.Key).ToHashSet();
            // The local period start is converted to UTC for the database query.
            var periodStartUtc = RuleEngine.PeriodStart(r.Period, localNow).ToUniversalTime();
            try
            {
                var (rx, tx) = _log.Database.TotalSince(periodStartUtc, keys);
                var (prx, ptx) = _log.Pending(keys);
                _capUsage[r.Id] = rx + tx + prx + ptx;
            }
            catch { /* a locked database just skips one check */ }
        }
    }

    /// <summary>Logs the rules that have switched on or off since the last check.</summary>
    void LogTransitions(IReadOnlyList<ActiveRule> active)
    {
        var ids = active.Select(a => a.Rule.Id).ToHashSet();

        // Rules absent from the previous id set count as newly on. The line is logged before
        // RuleStarted fires.
        foreach (var a in active.Where(a => !_activeIds.Contains(a.Rule.Id)))
        {
            var kind = a.Rule.Kind == RuleKind.DataCap ? "Data cap" : "Rule";
            _log.Log(kind, $"\"{a.Rule.Name}\" is on: {a.Reason}.");
            RuleStarted?.Invoke(a);
        }
        // The name comes from the previous ActiveRules, and "A rule" is used when that id is not
        // found there.
        foreach (var stoppedId in _activeIds.Where(id => !ids.Contains(id)))
            _log.Log("Rule", $"\"{ActiveRules.FirstOrDefault(a => a.Rule.Id == stoppedId)?.Rule.Name ?? "A rule"}\" is off.");
        _activeIds = ids;
    }

    /// <summary>Lower-case names of the executables that are running now.</summary>
    public static HashSet<string> RunningExeNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            // ProcessName has no extension, so ".exe" is appended to match names like chrome.exe.
            try { names.Add(p.ProcessName.ToLowerInvariant() + ".exe"); }
            catch { /* a process that exited mid-walk, or a protected one we cannot read the name of */ }
            finally { p.Dispose(); }
        }
        return names;
    }
}
