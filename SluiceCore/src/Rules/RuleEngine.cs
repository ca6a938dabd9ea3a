/*
 * Turns rule settings into per-app speed limits with static, stateless functions. Active keeps the
 * enabled rules whose condition holds now (inside the schedule window, a trigger exe running, or
 * the cap reached) and attaches a readable reason. Limits folds those into one RuleLimit per app
 * key, keeping the smallest step. WithAllApps then adds a global step under that. The remaining
 * members work out time windows and cap periods and format the text shown for rules.
 */
using Sluice.Core.Limits;
using Sluice.Core.Traffic;

namespace Sluice.Core.Rules;

/// <summary>A rule that is switched on right now, with the reason it applies.</summary>
public sealed record ActiveRule(RuleSetting Rule, string Reason);

/// <summary>The speed limit a rule makes an app keep.</summary>
public sealed record RuleLimit(int Step, string RuleName, string ExePath, string DisplayName);

/// <summary>Works out which rules apply at a given moment and what limit each one puts on which apps.</summary>
public static class RuleEngine
{
    /// <summary>The name an "All apps" limit goes by in the traffic log and on limited apps.</summary>
    public const string AllAppsName = "All apps";

    /// <summary>The rules switched on at this moment, each with the reason.</summary>
    public static IReadOnlyList<ActiveRule> Active(
        IEnumerable<RuleSetting> rules,
        DateTime localNow,
        IReadOnlySet<string> runningExeNames,
        Func<RuleSetting, long> usedBytes)
    {
        var active = new List<ActiveRule>();
        foreach (var r in rules.Where(r => r.Enabled))
        {
            // An unknown kind yields null and never switches on. A data cap also needs CapBytes
            // above zero, so a cap of 0 stays off even though any usage is at least 0. A priority
            // rule reports the first listed trigger that is running.
            var reason = r.Kind switch
            {
                RuleKind.Schedule => InSchedule(r, localNow) ? "in its hours" : null,
                RuleKind.Priority => r.TriggerApps.FirstOrDefault(t => runningExeNames.Contains(t.ExeName)) is { } t
                    ? $"{t.DisplayName} is running"
                    : null,
                RuleKind.DataCap => usedBytes(r) is var used && used >= r.CapBytes && r.CapBytes > 0
                    ? $"{FormatBytes(used)} used of {FormatBytes(r.CapBytes)} this {PeriodWord(r.Period)}"
                    : null,
                _ => null,
            };
            if (reason != null) active.Add(new ActiveRule(r, reason));
        }
        return active;
    }

    /// <summary>The strictest limit among the active rules, for each app, apart from apps a running trigger app has claimed.</summary>
    public static Dictionary<string, RuleLimit> Limits(IEnumerable<ActiveRule> active, IEnumerable<AppIdentity> knownApps)
    {
        // Materialised once because it is enumerated again for every all-apps rule.
        var known = knownApps.ToList();
        var limits = new Dictionary<string, RuleLimit>();
        foreach (var (rule, _) in active)
        {
            // The trigger apps are skipped for this rule only. Another active rule can still limit
            // a trigger app.
            var triggers = rule.Kind == RuleKind.Priority
                ? rule.TriggerApps.Select(t => t.Key).ToHashSet()
                : new HashSet<string>();
            // A priority rule throttles the *other* apps; the trigger app runs at full speed.
            foreach (var (key, exe, name) in rule.AllApps
                ? known.Select(a => (a.Key, a.ExePath, a.DisplayName))
                : rule.Apps.Select(a => (a.Key, a.ExePath, a.DisplayName)))
            {
                if (triggers.Contains(key)) continue;
                var step = LimitSteps.Clamp(rule.Step);
                // The smaller step wins. Example: steps 3 and 1 on the same app leave step 1 with
                // that rule's name. On a tie, the rule seen first keeps the entry.
                if (!limits.TryGetValue(key, out var existing) || step < existing.Step)
                    limits[key] = new RuleLimit(step, rule.Name, exe, name);
            }
        }
        return limits;
    }

    /// <summary>Puts the all-apps step on every known app that has no stricter rule limit.</summary>
    public static IReadOnlyDictionary<string, RuleLimit> WithAllApps(
        IReadOnlyDictionary<string, RuleLimit> ruleLimits,
        IEnumerable<AppIdentity> knownApps,
        int allAppsStep)
    {
        var step = LimitSteps.Clamp(allAppsStep);
        // When the global step is not a limit, the caller's dictionary comes back as the same
        // instance.
        if (!LimitSteps.IsLimited(step)) return ruleLimits;

        // Copied so that the rule limits passed in are left untouched.
        var merged = new Dictionary<string, RuleLimit>(ruleLimits);
        foreach (var app in knownApps)
            if (!merged.TryGetValue(app.Key, out var existing) || step < existing.Step)
                merged[app.Key] = new RuleLimit(step, AllAppsName, app.ExePath, app.DisplayName);
        return merged;
    }

    /// <summary>True when the rule's hours include this local moment. A window where start == end runs all day.</summary>
    public static bool InSchedule(RuleSetting rule, DateTime localNow)
    {
        // Minute of the day, e.g. 14:30 gives 870, compared against StartMinute and EndMinute as a
        // half-open range [start, end).
        var m = localNow.Hour * 60 + localNow.Minute;
        var start = rule.StartMinute;
        var end = rule.EndMinute;

        // Equal start and end means the whole day, so only the weekday is checked.
        if (start == end) return rule.Days.Contains(localNow.DayOfWeek);
        if (start < end)
            return rule.Days.Contains(localNow.DayOfWeek) && m >= start && m < end;

        // Crosses midnight: 22:00-06:00 means Friday 22:00 to Saturday 06:00.
        if (m >= start) return rule.Days.Contains(localNow.DayOfWeek);
        // Example: a window of 1320-360 (22:00-06:00) checked on Saturday at 03:00 gives m = 180 <
        // 360, so Friday must be in Days.
        if (m < end) return rule.Days.Contains(localNow.AddDays(-1).DayOfWeek);
        // Between end and start of a midnight-crossing window, e.g. 12:00 in 22:00-06:00, the rule
        // is off.
        return false;
    }

    /// <summary>When the current day, week or month began, in local time. Weeks start on Monday.</summary>
    public static DateTime PeriodStart(CapPeriod period, DateTime localNow) => period switch
    {
        CapPeriod.Week => localNow.Date.AddDays(-(((int)localNow.DayOfWeek + 6) % 7)),
        CapPeriod.Month => new DateTime(localNow.Year, localNow.Month, 1),
        _ => localNow.Date,
    };

    /// <summary>One sentence for a rule, written for the rules list and the in-app alert.</summary>
    public static string Describe(RuleSetting rule, LimitLadder ladder)
    {
        // For a priority rule on all apps it says "every other app" because Limits skips the
        // trigger apps.
        string who()
        {
            if (rule.AllApps) return rule.Kind == RuleKind.Priority ? "every other app" : "every app";
            return rule.Apps.Count == 0 ? "no apps yet" : string.Join(", ", rule.Apps.Select(a => a.DisplayName));
        }

        var speed = ladder.Describe(rule.Step);
        // A schedule shows its raw minutes through Clock, which wraps the hour with % 24, so
        // minute 1440 reads 00:00.
        var when = rule.Kind switch
        {
            RuleKind.Schedule => $"{DaysText(rule.Days)} {Clock(rule.StartMinute)}-{Clock(rule.EndMinute)}",
            RuleKind.Priority => "While " + (rule.TriggerApps.Count == 0
                ? "(no trigger app)"
                : string.Join(" or ", rule.TriggerApps.Select(a => a.DisplayName))) + " runs",
            RuleKind.DataCap => $"After {rule.CapGigabytes:0.##} GB a {PeriodWord(rule.Period)}",
            _ => "",
        };
        return $"{when} · {who()} → {speed}";
    }

    /// <summary>The picked days as short names, Monday first, or "Every day" when all seven are picked.</summary>
    public static string DaysText(IReadOnlyCollection<DayOfWeek> days) => days.Distinct().Count() == 7
        ? "Every day"
        : string.Join(" ", days.Distinct().OrderBy(d => ((int)d + 6) % 7).Select(d => d.ToString()[..3]));

    /// <summary>24-hour clock text for a minute of the day.</summary>
    public static string Clock(int minute) => $"{(minute / 60) % 24:00}:{minute % 60:00}";

    /// <summary>Lower-case name of a cap period.</summary>
    public static string PeriodWord(CapPeriod period) => period switch
    {
        CapPeriod.Week => "week",
        CapPeriod.Month => "month",
        _ => "day",
    };

    /// <summary>Whole megabytes under a gigabyte, gigabytes to one decimal under ten, whole gigabytes above.</summary>
    public static string FormatBytes(long bytes) => bytes < 1024.0 * 1024 * 1024
        ? $"{Math.Round(bytes / (1024.0 * 1024)):0} MB"
        : (bytes / (1024.0 * 1024 * 1024)).ToString(bytes >= 10.0 * 1024 * 1024 * 1024 ? "0" : "0.#") + " GB";
}
