/*
 * Tests firewall rule bookkeeping, the packet gate's verdicts, and rule evaluation: data caps,
 * priority rules that depend on running processes, schedules, cap periods, merging of limits and
 * byte formatting. MemoryFirewallStore replaces the system firewall store with a list, so the
 * tests can assert directly on the rules that were added or removed. Game and GameApp share one
 * key and path, so the AppRef used in settings matches the AppIdentity seen in traffic.
 */
using Sluice.Core.Firewall;
using Sluice.Core.Limits;
using Sluice.Core.Rules;
using Sluice.Core.Settings;
using Sluice.Core.Storage;
using Sluice.Core.Traffic;

namespace Sluice.Core.Tests;

public class RuleTests
{
    /// <summary>
    /// List filters by group and Remove drops every rule with that name. Add keeps duplicates, so a
    /// count of one below proves the caller added no second rule.
    /// </summary>
    internal sealed class MemoryFirewallStore : IFirewallStore
    {
        public readonly List<FirewallRule> Rules = new();
        public IReadOnlyList<FirewallRule> List(string group) => Rules.Where(r => r.Group == group).ToList();
        public void Add(FirewallRule rule) => Rules.Add(rule);
        public void Remove(string name) => Rules.RemoveAll(r => r.Name == name);
    }

    /// <summary>
    /// The key is the lower-cased path, while ExePath keeps its original case. The firewall rule
    /// below uses ExePath.
    /// </summary>
    private static readonly AppRef Game = new() { Key = "c:\\game.exe", ExePath = "C:\\game.exe", DisplayName = "Game" };
    private static readonly AppIdentity GameApp = new(Game.Key, Game.ExePath!, Game.DisplayName);

    [Fact]
    public void A_blocked_app_gets_one_firewall_rule_and_loses_it_when_let_through()
    {
        var store = new MemoryFirewallStore();
        using var firewall = new WindowsFirewall(new ProcessResolver(), store);
        firewall.ApplyMode(FirewallMode.Ask, [], [Game], licensed: false);
        firewall.Block(Game);
        // Applying the mode and then blocking leaves exactly one rule: an outbound block on the
        // exe path.
        var rule = Assert.Single(store.Rules);
        Assert.Equal(("C:\\game.exe", false, false), (rule.Program, rule.Inbound, rule.Allow));

        // Allowing the game removes only its block, so the remote-port rule survives.
        // RemoveAllRules then clears that rule as well without setting an error.
        firewall.OpenRemotePort(47110);
        firewall.Allow(Game);
        Assert.Equal(FirewallRules.RemotePortRule, Assert.Single(store.Rules).Name);
        firewall.RemoveAllRules();
        Assert.Empty(store.Rules);
        Assert.Null(firewall.Error);
    }

    [Fact]
    public void Firewall_sync_removes_stale_blocks_and_adds_missing_ones()
    {
        var store = new MemoryFirewallStore();
        var rules = new FirewallRules(store);
        var other = new AppRef { Key = "o", ExePath = "C:\\o.exe" };
        // The first block is not in the list passed to Sync, so Sync removes it. The app without a
        // path ends up with no rule. Only the game's block is left.
        rules.Block(other);
        rules.Block(new AppRef { Key = "no path" });
        rules.Sync([Game]);
        Assert.Equal("C:\\game.exe", Assert.Single(store.Rules).Program);
    }

    [Fact]
    public void Gate_drops_blocked_apps_asks_about_unknown_ones_and_locks_down()
    {
        var gate = new GateDecider();
        // Before Configure, every app passes.
        Assert.Equal(GateVerdict.Pass, gate.Decide("x"));
        gate.Configure(FirewallMode.Ask, ["ok"], ["bad", "ok2"]);
        // Allow-list matching ignores case ("OK" matches "ok"). A blocked app is dropped, and an
        // unknown app is dropped and queued for a prompt. A null app (unresolved) still passes in
        // Ask mode.
        Assert.Equal(GateVerdict.Pass, gate.Decide("OK"));
        Assert.Equal(GateVerdict.Drop, gate.Decide("bad"));
        Assert.Equal(GateVerdict.DropAndAsk, gate.Decide("new"));
        Assert.Equal(GateVerdict.Pass, gate.Decide(null));
        // In Lockdown, anything not allowed is dropped, including traffic with no resolved app.
        gate.Configure(FirewallMode.Lockdown, ["ok"], []);
        Assert.Equal(GateVerdict.Drop, gate.Decide("new"));
        Assert.Equal(GateVerdict.Drop, gate.Decide(null));
    }

    [Fact]
    public void A_data_cap_switches_on_once_usage_reaches_it_and_limits_the_app()
    {
        using var db = SluiceDatabase.InMemory();
        var log = new TrafficLog(db);
        // No process is ever running here, so only the cap decides.
        var runner = new RuleRunner(log, () => new HashSet<string>());
        // Step 0 is the strictest step: at the end of this test the shaper drops all of the game's
        // traffic at that step.
        var cap = new RuleSetting { Id = Guid.NewGuid(), Name = "Cap", Enabled = true, Kind = RuleKind.DataCap, CapGigabytes = 0.5, Apps = [Game], Step = 0 };
        var now = DateTime.UtcNow;
        // With no recorded usage the cap stays off, and Evaluate reports false.
        Assert.False(runner.Evaluate([cap], [GameApp], now));

        // Exactly CapBytes is recorded as download. The flush writes it to the database, where the
        // runner reads usage.
        log.Record([new AppRate(GameApp, 0, 0, now, cap.CapBytes, 0)], now);
        log.Flush(now);
        // Usage equal to the cap is enough to switch it on, so the comparison includes the
        // boundary.
        Assert.True(runner.Evaluate([cap], [GameApp], now.AddSeconds(1)));
        Assert.Equal(cap.CapBytes, runner.CapUsage(cap.Id));
        // The runner keys its limits by app key and uses the rule's step. Switching the cap on
        // also writes a "Data cap" activity entry that names the rule.
        Assert.Equal(0, runner.Limits[Game.Key].Step);
        Assert.Contains(db.Activity(now.AddMinutes(-1), "Data cap"), a => a.Message.Contains("\"Cap\" is on"));

        // The runner's limits pass through the settings and become bytes per second on the default
        // ladder. Step 0 must map to a value, because .Value is read without a check.
        var limits = new SluiceSettings().EffectiveLimits(runner.Limits);
        var shaper = new DownloadShaper();
        shaper.SetLimits(limits.ToDictionary(l => l.Key, l => LimitLadder.Default.DownBytesPerSecond(l.Step)!.Value));
        Assert.Equal(PacketVerdict.Drop, shaper.Decide(Game.Key, 100, 0).Verdict);
    }

    [Fact]
    public void A_priority_rule_limits_every_other_app_while_its_trigger_runs()
    {
        using var db = SluiceDatabase.InMemory();
        var running = new HashSet<string>();
        // The callback hands out a copy of the running set, so the runner only sees the Add below
        // when it queries again.
        var runner = new RuleRunner(new TrafficLog(db), () => new HashSet<string>(running));
        var rule = new RuleSetting { Id = Guid.NewGuid(), Enabled = true, Kind = RuleKind.Priority, AllApps = true, TriggerApps = [new AppRef { Key = "game.exe", DisplayName = "Game" }], Step = 2 };
        var other = new AppIdentity("other", "other", "Other");
        var trigger = new AppIdentity("game.exe", "game.exe", "Game");
        var now = DateTime.UtcNow;
        Assert.False(runner.Evaluate([rule], [other, trigger], now));
        running.Add("game.exe");
        Assert.False(runner.Evaluate([rule], [other, trigger], now.AddSeconds(1))); // the process list is still cached
        // Five seconds later the cached process list is refreshed, and the rule turns on.
        Assert.True(runner.Evaluate([rule], [other, trigger], now.AddSeconds(5)));
        // Only the non-trigger app is limited, because the trigger itself is exempt. The reason
        // names the trigger app's display name.
        Assert.Equal(["other"], runner.Limits.Keys);
        Assert.Equal("Game is running", Assert.Single(runner.ActiveRules).Reason);
        Assert.Equal("While Game runs · every other app → 256 KB/s", RuleEngine.Describe(rule, LimitLadder.Default));
    }

    [Fact]
    public void Schedules_cross_midnight_from_the_day_they_start()
    {
        // The window runs from 22:00 to 06:00 and belongs to Friday.
        var rule = new RuleSetting { Days = [DayOfWeek.Friday], StartMinute = 22 * 60, EndMinute = 6 * 60 };
        var friday = new DateTime(2026, 12, 25);
        // Friday 23:00 is inside. Saturday 03:00 is also inside, because the overnight window
        // started on Friday. Friday 03:00 is outside, because that would be Thursday's night.
        Assert.True(RuleEngine.InSchedule(rule, friday.AddHours(23)));
        Assert.True(RuleEngine.InSchedule(rule, friday.AddDays(1).AddHours(3)));
        Assert.False(RuleEngine.InSchedule(rule, friday.AddHours(3)));
        Assert.False(RuleEngine.InSchedule(rule, friday.AddHours(12)));
        // Equal start and end minutes mean the whole day, so noon is now inside.
        rule.EndMinute = rule.StartMinute;
        Assert.True(RuleEngine.InSchedule(rule, friday.AddHours(12)));
        rule.StartMinute = 9 * 60; rule.EndMinute = 17 * 60;
        // The end minute is exclusive: 17:00 falls outside a 09:00-17:00 window.
        Assert.False(RuleEngine.InSchedule(rule, friday.AddHours(17)));
        // A rule with no apps and the default step is described as Blocked.
        Assert.Equal("Fri 09:00-17:00 · no apps yet → Blocked", RuleEngine.Describe(rule, LimitLadder.Default));
    }

    [Fact]
    public void Cap_periods_start_on_the_day_monday_and_first_of_month()
    {
        // A Day period starts at midnight of the same date, and a Month period starts on the first
        // of the month.
        var friday = new DateTime(2026, 12, 25, 15, 0, 0);
        Assert.Equal(new DateTime(2026, 12, 25), RuleEngine.PeriodStart(CapPeriod.Day, friday));
        // A Week period starts on Monday at midnight. The day asserted is the Monday four days
        // before the Friday, and a time early on Monday maps to that same Monday.
        Assert.Equal(new DateTime(2026, 12, 21), RuleEngine.PeriodStart(CapPeriod.Week, friday));
        Assert.Equal(new DateTime(2026, 12, 21), RuleEngine.PeriodStart(CapPeriod.Week, new DateTime(2026, 12, 21, 1, 0, 0)));
        Assert.Equal(new DateTime(2026, 12, 1), RuleEngine.PeriodStart(CapPeriod.Month, friday));
    }

    [Fact]
    public void Rule_limits_keep_the_strictest_step_and_all_apps_fills_in_below_it()
    {
        var a = new AppRef { Key = "a", DisplayName = "A" };
        // Both rules limit app "a". The lower step is stricter, so step 2 wins over 5, and
        // RuleName records which rule supplied it.
        var loose = new RuleSetting { Name = "loose", Apps = [a], Step = 5 };
        var strict = new RuleSetting { Name = "strict", Apps = [a], Step = 2 };
        var limits = RuleEngine.Limits([new(loose, ""), new(strict, "")], []);
        Assert.Equal(("strict", 2), (limits["a"].RuleName, limits["a"].Step));

        var known = new[] { new AppIdentity("a", "a", "A"), new AppIdentity("b", "b", "B") };
        // WithAllApps gives app b step 4 and keeps step 2 for app a, because a is already
        // stricter.
        var merged = RuleEngine.WithAllApps(limits, known, 4);
        Assert.Equal((2, 4), (merged["a"].Step, merged["b"].Step));
        // With step 10, the very same dictionary instance comes back unchanged.
        Assert.Same(limits, RuleEngine.WithAllApps(limits, known, 10));
        var zeroCap = new RuleSetting { Enabled = true, Kind = RuleKind.DataCap, CapGigabytes = 0 };
        // A cap of zero gigabytes never becomes active, even though usage of 0 would already meet
        // it.
        Assert.Empty(RuleEngine.Active([zeroCap], DateTime.Now, new HashSet<string>(), _ => 0));
        // Units are binary and trailing ".0" is dropped: 1536 MiB gives "1.5 GB", 512 MiB gives
        // "512 MB" and 12 GiB gives "12 GB".
        Assert.Equal(["1.5 GB", "512 MB", "12 GB"], new[] { 1536L << 20, 512L << 20, 12L << 30 }.Select(RuleEngine.FormatBytes));
    }
}
