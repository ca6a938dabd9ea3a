/*
 * The limit pipeline is checked end to end. Setting limits and rule limits are merged,
 * LimitController turns them into upload policies in a QoS store (recorded in memory here), and
 * DownloadShaper with its token buckets paces downloads. LimitLadder turns a step into rates from
 * the link speed. The tests also cover shared group and priority budgets, the demo network
 * honouring caps, and the priority planner's states.
 */
using Sluice.Core.Demo;
using Sluice.Core.Limits;
using Sluice.Core.Rules;
using Sluice.Core.Settings;
using Sluice.Core.Traffic;

namespace Sluice.Core.Tests;

public class LimitTests
{
    private sealed class RecordingQos : IQosPolicyStore
    {
        /// <summary>
        /// Policies are keyed by name, and the store argument is ignored. The dictionary shows what
        /// the controller left behind.
        /// </summary>
        public readonly Dictionary<string, (string Path, ulong Bits)> Policies = new();
        public IReadOnlyList<string> Names(string store) => Policies.Keys.ToList();
        public void Create(string store, string name, string appPath, ulong bitsPerSecond) => Policies[name] = (appPath, bitsPerSecond);
        public void Remove(string store, string name) => Policies.Remove(name);
    }

    private static AppRef Ref(string key) => new() { Key = key, ExePath = "C:\\" + key, DisplayName = key };

    [Fact]
    public void A_limit_and_a_rule_merge_into_the_lower_step_and_reach_the_upload_policy_store()
    {
        var settings = new SluiceSettings { Limits = [new AppLimitSetting { Key = "a", ExePath = "C:\\a.exe", DisplayName = "A", Step = 6 }] };
        var limits = settings.EffectiveLimits(new Dictionary<string, RuleLimit> { ["a"] = new(4, "r", "C:\\a.exe", "A") });
        Assert.Equal(4, Assert.Single(limits).Step);
        // The merge takes the lower step, 4 over 6, without writing it back into settings.Limits.
        Assert.Equal(6, settings.Limits[0].Step);

        var qos = new RecordingQos();
        // This stale policy carries the limiter's prefix. Only one policy remains after Apply, so
        // prefixed policies outside the plan are removed.
        qos.Create(QosUploadLimiter.Store, QosUploadLimiter.Prefix + "stale", "C:\\old.exe", 1);
        using var controller = new LimitController(qos, new ProcessResolver());
        using var applied = new ManualResetEventSlim();
        controller.StatusChanged += applied.Set;
        controller.Apply(settings.LimitsEnabled, limits, settings.Ladder());
        Assert.True(applied.Wait(TimeSpan.FromSeconds(5)));
        var policy = Assert.Single(qos.Policies.Values);
        // The store takes bits: 1,048,576 bytes a second times 8.
        Assert.Equal(("C:\\a.exe", 1_048_576UL * 8), policy);

        applied.Reset();
        // With limits disabled, every policy is removed.
        controller.Apply(false, limits, settings.Ladder());
        Assert.True(applied.Wait(TimeSpan.FromSeconds(5)));
        Assert.Empty(qos.Policies);
    }

    [Fact]
    public void Download_shaper_holds_an_app_to_its_ladder_rate_and_drops_past_the_queue()
    {
        var ladder = LimitLadder.ForLink(100, 10);
        var rate = ladder.DownBytesPerSecond(3)!.Value;
        // 100 Mbit/s is 12,500,000 bytes a second. Step 3 is 10 % of that, 1,250,000.
        Assert.Equal(1_250_000, rate);
        var shaper = new DownloadShaper();
        // A limit of 0 blocks the app outright.
        shaper.SetLimits(new Dictionary<string, long> { ["a"] = rate, ["blocked"] = 0 });

        Assert.Equal(PacketVerdict.Pass, shaper.Decide("a", (int)(rate / 2), 0).Verdict); // the burst
        var (verdict, delay) = shaper.Decide("a", (int)(rate / 10), 0);
        // The half-second burst, 625,000 bytes, is spent. The next 125,000 bytes wait 125,000 /
        // 1,250,000 = 0.1 s.
        Assert.Equal((PacketVerdict.Delay, 0.1), (verdict, Math.Round(delay, 3)));
        // 312,500 more bytes would wait past the queue's allowance, so they are dropped.
        Assert.Equal(PacketVerdict.Drop, shaper.Decide("a", (int)(rate / 4), 0).Verdict);
        // The drop was refunded. By 0.25 s, 312,500 bytes have refilled against a 125,000 debt,
        // leaving room for 125,000.
        Assert.Equal(PacketVerdict.Pass, shaper.Decide("a", (int)(rate / 10), 0.25).Verdict); // refunded, refilled
        Assert.Equal(PacketVerdict.Drop, shaper.Decide("blocked", 1, 0).Verdict);
        // Apps without a limit, and packets with no app key, pass whatever their size.
        Assert.Equal(PacketVerdict.Pass, shaper.Decide("other", 1_000_000, 0).Verdict);
        Assert.Equal(PacketVerdict.Pass, shaper.Decide(null, 1_000_000, 0).Verdict);
    }

    [Fact]
    public void Token_bucket_refills_to_half_a_second_and_keeps_its_level_on_a_rate_change()
    {
        // The bucket runs at 1000 bytes a second, holds half a second (500 bytes) and starts full.
        var bucket = new TokenBucket(1000, 0);
        Assert.Equal(0, bucket.Reserve(500, 0));
        // The bucket is empty after 500 bytes, so 100 more bytes wait 0.1 s.
        Assert.Equal(0.1, bucket.Reserve(100, 0), 6);
        Assert.Equal(0, bucket.Reserve(400, 10)); // full again, but no more than 500
        // After 400 of the 500 refilled bytes, 100 remain. 300 bytes leave a 200 debt, which at
        // 1000 a second is 0.2 s.
        Assert.Equal(0.2, bucket.Reserve(300, 10), 6);
        bucket.SetRate(100, 10);
        // The 200-byte debt is kept across the rate change, so at 100 bytes a second it takes 2 s.
        Assert.Equal(2, bucket.Reserve(0, 10), 6);
    }

    [Fact]
    public void Ladder_scales_presets_from_the_link_with_a_floor_and_names_them()
    {
        // A zero upload speed gives back the shared Default ladder itself.
        Assert.Same(LimitLadder.Default, LimitLadder.ForLink(100, 0));
        Assert.Equal("64 KB/s", LimitLadder.Default.Label(1));
        Assert.Null(LimitLadder.Default.DownBytesPerSecond(12));
        // Steps past the top give null, meaning no limit. Negative steps give 0.
        Assert.Equal(0, LimitLadder.Default.DownBytesPerSecond(-3));
        var ladder = LimitLadder.ForLink(1, 1);
        // Scaled down from a 1 Mbit/s link, the preset falls under the floor and is raised to it.
        Assert.Equal(LimitLadder.MinimumBytesPerSecond, ladder.UpBytesPerSecond(1));
        Assert.Equal("Unlimited", ladder.Label(10));
        Assert.EndsWith("(10 %)", LimitLadder.ForLink(100, 10).Describe(3));
        Assert.Contains("↑", LimitLadder.ForLink(100, 10).Describe(3));
        // 80 Mbit/s is 10,000,000 bytes a second, and 5,000,000 is 50 % of it.
        Assert.Equal(50, LimitLadder.ForLink(80, 8).LinkShare(5_000_000, 0));
    }

    [Fact]
    public void Shared_budgets_cover_group_members_and_everyone_but_priority_apps()
    {
        var ladder = LimitLadder.ForLink(100, 10);
        var group = new AppGroup { Name = "Games", Step = 3, Apps = [Ref("a"), Ref("b")] };
        var empty = new AppGroup { Name = "Empty", Step = 1 };
        var open = new AppGroup { Name = "Open", Step = 10, Apps = [Ref("c")] };
        var share = new PriorityShare(new HashSet<string> { "p" }, 900, 90);

        // False yields upload figures: the priority budget takes the share's 90, and the group
        // takes step 3's up rate. The empty group and the unlimited step-10 group make no budget.
        var budgets = SharedBudgets.For(false, share, [group, empty, open], ladder);
        Assert.Equal(2, budgets.Count);
        Assert.Equal(90, budgets[0].BytesPerSecond);
        // The priority budget covers everyone except the priority apps.
        Assert.True(budgets[0].Covers("x") && !budgets[0].Covers("p"));
        Assert.Equal(ladder.UpBytesPerSecond(3), budgets[1].BytesPerSecond);
        Assert.True(budgets[1].Covers("b") && !budgets[1].Covers("c"));
        Assert.Equal(["Games"], SharedBudgets.GroupNames([group, empty, open], "a"));

        var shaper = new DownloadShaper();
        shaper.SetShared(SharedBudgets.For(true, null, [group], ladder));
        shaper.Decide("a", 625_000, 0);
        // a's 625,000 bytes use up the group's shared download burst, so b, in the same group,
        // must wait.
        Assert.Equal(PacketVerdict.Delay, shaper.Decide("b", 125_000, 0).Verdict);
    }

    [Fact]
    public void Demo_network_keeps_capped_apps_and_groups_under_their_limit()
    {
        var ladder = LimitLadder.ForLink(100, 10);
        var demo = new DemoNetwork(() => []);
        var edge = DemoData.Edge.Key;
        var games = new AppGroup { Step = 1, Apps = [DemoData.Ref(DemoData.Steam), DemoData.Ref(DemoData.Epic)] };
        demo.Apply(true, [new AppLimitSetting { Key = edge, Step = 1 }], ladder, groups: [games]);
        var rates = demo.Sample(1, DateTime.UtcNow);
        Assert.True(rates.Single(r => r.App.Key == edge).DownBytesPerSecond <= ladder.DownBytesPerSecond(1));
        // The group's members together stay under one step-1 rate.
        Assert.True(rates.Where(r => games.Contains(r.App.Key)).Sum(r => r.DownBytesPerSecond) <= ladder.DownBytesPerSecond(1));
    }

    [Fact]
    public void Priority_plan_waits_for_a_line_speed_and_a_running_app_then_shares_the_rest()
    {
        var apps = new List<AppRef> { new() { Key = "game.exe", DisplayName = "game.exe" } };
        var running = new HashSet<string> { "game.exe" };
        var ladder = LimitLadder.ForLink(80, 8);
        Assert.Equal(PriorityStatus.None, PriorityPlanner.Plan([], running, ladder, PriorityStrength.Balanced, true));
        // The Default ladder has no line speed, so nothing can be planned.
        Assert.Equal(PriorityState.NeedsLineSpeed, PriorityPlanner.Plan(apps, running, LimitLadder.Default, PriorityStrength.Balanced, true).State);
        Assert.Equal(PriorityState.Paused, PriorityPlanner.Plan(apps, running, ladder, PriorityStrength.Balanced, false).State);
        // The planner waits while no listed app is running.
        Assert.Equal(PriorityState.Waiting, PriorityPlanner.Plan(apps, new HashSet<string>(), ladder, PriorityStrength.Balanced, true).State);

        var plan = PriorityPlanner.Plan(apps, running, ladder, PriorityStrength.Strong, true);
        Assert.Equal(PriorityState.InForce, plan.State);
        // Strong on 80/8: the shares are half of 10,000,000 and half of 1,000,000 bytes a second.
        Assert.Equal((5_000_000L, 500_000L), (plan.Share!.DownBytesPerSecond, plan.Share.UpBytesPerSecond));
        Assert.Contains("game.exe is running", plan.Text);
        // Half of 0.1 Mbit/s is 6,250 bytes a second, but the up share comes out at 16,384.
        Assert.Equal(16_384, PriorityPlanner.Plan(apps, running, LimitLadder.ForLink(0.1, 0.1), PriorityStrength.Strong, true).Share!.UpBytesPerSecond);
        Assert.Equal("Light: keep 15 % free", PriorityPlanner.Describe(PriorityStrength.Light));
    }
}
