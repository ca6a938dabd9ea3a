/*
 * Tests the traffic pipeline: per-process byte counts fold into smoothed per-app rates, idle apps
 * age out, demo traffic and flyout ordering, top-app selection, rate formatting, reorder holding,
 * connection folding and logging with host names, packet header parsing, and hourly usage logging
 * that skips incognito apps. Each test builds its own aggregator, tracker or in-memory database.
 */
using System.Globalization;
using System.Net;
using Sluice.Core.Demo;
using Sluice.Core.Limits;
using Sluice.Core.Network;
using Sluice.Core.Rules;
using Sluice.Core.Settings;
using Sluice.Core.Storage;
using Sluice.Core.Traffic;

namespace Sluice.Core.Tests;

public class TrafficTests
{
    [Fact]
    public void Aggregator_folds_pids_of_one_app_into_one_rate_and_smooths_the_next_sample()
    {
        var browser = new AppIdentity("c:\\b.exe", "C:\\b.exe", "b");
        // PIDs 1 and 2 belong to the same browser. Any other PID resolves to null.
        var agg = new TrafficAggregator(pid => pid is 1 or 2 ? browser : null);
        var t0 = DateTime.UtcNow;
        agg.Add(1, 3000, 100);
        agg.Add(2, 1000, 100);
        agg.Add(9, 5000, 5000); // resolves to nothing: dropped
        // Both browser PIDs fold into one rate: (3000 + 1000) / 2 s = 2000 down and (100 + 100) /
        // 2 = 100 up.
        var first = Assert.Single(agg.Sample(2, t0));
        Assert.Equal(2000, first.DownBytesPerSecond);
        Assert.Equal(100, first.UpBytesPerSecond);

        // This interval has a raw rate of 4000 / 1 s = 4000.
        agg.Add(1, 4000, 0);
        var second = Assert.Single(agg.Sample(1, t0.AddSeconds(1)));
        // The new rate is weighted 0.6 against 0.4 for the previous one: 2400 + 800 = 3200.
        Assert.Equal(0.6 * 4000 + 0.4 * 2000, second.DownBytesPerSecond, 3);
    }

    [Fact]
    public void Aggregator_drops_an_app_idle_past_retention()
    {
        var app = new AppIdentity("a", "a", "a");
        var agg = new TrafficAggregator(_ => app);
        var t0 = DateTime.UtcNow;
        agg.Add(1, 100, 0);
        agg.Sample(1, t0);
        // An app with no new bytes stays listed for a minute.
        Assert.Single(agg.Sample(1, t0.AddMinutes(1)));
        // Just past IdleRetention, the app is removed.
        Assert.Empty(agg.Sample(1, t0.Add(TrafficAggregator.IdleRetention).AddSeconds(1)));
    }

    [Fact]
    public void Demo_traffic_leaves_out_blocked_apps_and_the_flyout_shows_limited_apps_and_groups_first()
    {
        // The callback reports Steam as blocked, so demo traffic leaves it out entirely.
        var demo = new DemoNetwork(() => [DemoData.Steam.Key]);
        var rates = demo.Sample(1, DateTime.UtcNow);
        Assert.DoesNotContain(rates, r => r.App.Key == DemoData.Steam.Key);
        Assert.Contains(rates, r => r.App.Key == DemoData.Edge.Key && r.DownBytes > 0);

        var quietest = rates.MinBy(r => r.TotalBytesPerSecond)!.App.Key;
        // Treating the quietest app as a priority keeps it among the top two despite its lowest
        // rate.
        var top = TopApps.Select(rates, k => k == quietest, count: 2);
        Assert.Equal(2, top.Count);
        Assert.Contains(top, r => r.App.Key == quietest);

        var group = new AppGroup { Name = "Work", Apps = [DemoData.Ref(DemoData.Zoom)] };
        var priority = top.First(r => r.App.Key != DemoData.Zoom.Key).App.Key;
        // The group row comes first, then its member Zoom, then the priority app.
        var rows = FlyoutLayout.Arrange(top, [group], k => k == priority);
        Assert.Same(group, rows[0].Group);
        Assert.Equal(DemoData.Zoom.Key, rows[1].App!.App.Key);
        // Zoom's row is marked quiet exactly when Zoom was absent from the top apps and was added
        // only for its group.
        Assert.Equal(FlyoutLayout.IsQuiet(rows[1].App!), !top.Any(r => r.App.Key == DemoData.Zoom.Key));
        Assert.Equal(priority, rows[2].App!.App.Key);
    }

    [Fact]
    public void Top_apps_skip_hidden_ones_and_sort_by_name_on_request()
    {
        AppRate Rate(string name, double down, double up) => new(new AppIdentity(name, name, name), down, up, DateTime.UtcNow);
        var rates = new[] { Rate("b", 10, 500), Rate("a", 300, 0), Rate("c", 200, 0) };
        // By default the sort is by total rate: b = 510, a = 300, c = 200, so the top two are b
        // and a.
        Assert.Equal(["b", "a"], TopApps.Select(rates, _ => false, 2).Select(r => r.App.Key));
        // Sorting by download gives a (300), then c (200).
        Assert.Equal(["a", "c"], TopApps.Select(rates, _ => false, 2, FlyoutSort.Download).Select(r => r.App.Key));
        // A hidden app is skipped, and the rest are sorted by name.
        Assert.Equal(["a", "c"], TopApps.Select(rates, _ => false, 5, FlyoutSort.Name, k => k == "b").Select(r => r.App.Key));
    }

    [Fact]
    public void Rate_format_steps_through_its_tiers_in_bytes_and_bits()
    {
        // Invariant culture makes the decimal separator a ".".
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // 1536 B/s is 1.5 KB/s, which rounds to a whole number, "2 KB/s".
        Assert.Equal("2 KB/s", RateFormat.Format(1536, RateUnit.Bytes));
        // 999.6 KB/s would round to 1000 KB/s, so the value moves up to the MB tier.
        Assert.Equal("1 MB/s", RateFormat.Format(999.6 * 1024, RateUnit.Bytes));
        Assert.Equal("1.5 MB/s", RateFormat.Format(1.5 * 1024 * 1024, RateUnit.Bytes));
        // Bits use decimal units: 1,500,000 bytes × 8 = 12,000,000 bits, shown as "12 Mbps".
        Assert.Equal("12 Mbps", RateFormat.Format(1_500_000, RateUnit.Bits));
        Assert.Equal("2.5 GB/s", RateFormat.Format(2.5 * 1024 * 1024 * 1024, RateUnit.Bytes));
        Assert.Equal(("5.0", "MB"), RateFormat.Short(5 * 1024 * 1024, RateUnit.Bytes));
        // Mega shows 1000 B as "0". 150,000,000 bytes in bits is 1.2 × 10⁹, shown as "1.2G".
        Assert.Equal("0", RateFormat.Mega(1000, RateUnit.Bytes));
        Assert.Equal("1.2G", RateFormat.Mega(150_000_000, RateUnit.Bits));
    }

    [Fact]
    public void Reorder_holds_while_pressed_or_shortly_after_a_move()
    {
        var now = DateTime.UtcNow;
        // With the first flag set, the order holds no matter how long ago the last move was.
        Assert.True(ReorderHold.Holds(true, false, false, DateTime.MinValue, now));
        // With the third flag set, a move one second ago still holds the order, and one three
        // seconds ago does not.
        Assert.True(ReorderHold.Holds(false, false, true, now.AddSeconds(-1), now));
        Assert.False(ReorderHold.Holds(false, false, true, now.AddSeconds(-3), now));
    }

    [Fact]
    public void Connections_are_folded_per_app_logged_and_named()
    {
        var app = new AppIdentity("a", "a", "App");
        var tracker = new ConnectionTracker();
        // Loopback traffic is not counted.
        tracker.Add(1, IPAddress.Loopback, 443, 6, 500, 0);
        // The IPv4-mapped IPv6 address folds together with plain 10.1.2.3.
        tracker.Add(2, IPAddress.Parse("::ffff:10.1.2.3"), 443, 6, 500, 10);
        tracker.Add(3, IPAddress.Parse("10.1.2.3"), 443, 6, 300, 0);
        tracker.Add(4, IPAddress.Parse("10.9.9.9"), 53, 17, 1, 1); // unresolved pid
        var delta = Assert.Single(tracker.Drain(pid => pid == 4 ? null : app));
        // The merged delta is 500 + 300 = 800 down and 10 up. The DNS flow from the unresolved PID
        // 4 is dropped.
        Assert.Equal(("10.1.2.3", 800L, 10L), (delta.Remote, delta.DownBytes, delta.UpBytes));

        using var db = SluiceDatabase.InMemory();
        var log = new TrafficLog(db);
        var now = DateTime.UtcNow;
        log.Record([delta with { Remote = "127.0.0.1" }], now);
        log.Flush(now);
        // Host names are resolved for logged connections and written back to the row.
        HostNameResolver.ResolvePendingAsync(db).Wait();
        var row = Assert.Single(db.Connections(now.AddHours(-1)));
        Assert.Equal(("App", 800L), (row.AppName, row.DownBytes));
        Assert.NotNull(row.HostName);
    }

    [Fact]
    public void Packet_headers_give_ports_syn_and_remote_address()
    {
        // Builds an IPv4 header of 20 bytes followed by a TCP header. The asserts below show the
        // ports, SYN flag and destination that are read back.
        var v4 = new byte[40];
        v4[0] = 0x45; v4[9] = 6;
        v4[12] = 192; v4[13] = 168; v4[14] = 0; v4[15] = 2;
        v4[16] = 8; v4[17] = 8; v4[18] = 4; v4[19] = 4;
        v4[20] = 0xC0; v4[21] = 0x01; v4[23] = 80; v4[33] = 0x02;
        // The source port is 49153, the destination port is 80, and SYN is set.
        Assert.True(PacketHeaders.TryReadPorts(v4, out var p));
        Assert.Equal((49153, 80, true), (p.SourcePort, p.DestinationPort, p.Syn));
        Assert.Equal("8.8.4.4", PacketHeaders.RemoteAddress(v4, outbound: true));
        // Read as inbound, the local port is the header's destination port, 80.
        Assert.True(PacketHeaders.TryReadInbound(v4, out _, out var local) && local == 80);

        v4[33] = 0x12; // SYN-ACK
        Assert.True(PacketHeaders.TryReadPorts(v4, out p) && !p.Syn);
        // Cut off at 22 bytes, the TCP ports do not fit, so parsing fails.
        Assert.False(PacketHeaders.TryReadPorts(v4.AsSpan(0, 22), out _));
        v4[7] = 1; // a fragment
        Assert.False(PacketHeaders.TryReadPorts(v4, out _));

        var v6 = new byte[44];
        v6[0] = 0x60; v6[6] = 0; // hop-by-hop extension header
        Assert.False(PacketHeaders.TryReadPorts(v6, out _));
        v6[6] = 17;
        // With the next-header field set to UDP (17), the ports are read and the protocol reports
        // 17.
        Assert.True(PacketHeaders.TryReadPorts(v6, out p) && p.Protocol == 17);
    }

    [Fact]
    public void Usage_is_recorded_per_app_and_hour_except_for_incognito_apps()
    {
        using var db = SluiceDatabase.InMemory();
        // The key "secret" counts as incognito, so its usage is never recorded.
        var log = new TrafficLog(db, key => key == "secret");
        var now = new DateTime(2026, 5, 1, 10, 30, 0, DateTimeKind.Utc);
        AppRate Rate(string key, long down) => new(new AppIdentity(key, key, key.ToUpperInvariant()), 0, 0, now, down, 1);
        log.Record([Rate("a", 100), Rate("secret", 999)], now);
        log.Record([Rate("a", 50)], now.AddHours(1));
        // Until the flush, pending totals for app "a" are 100 + 50 = 150 down and 1 + 1 = 2 up.
        Assert.Equal((150L, 2L), log.Pending(["a"]));
        log.Flush(now);
        // After the flush nothing is pending for any app.
        Assert.Equal((0L, 0L), log.Pending(null));

        var total = Assert.Single(db.UsageByApp(now.AddDays(-1), now.AddDays(1)));
        Assert.Equal(("A", 150L, 2L), (total.DisplayName, total.DownBytes, total.UpBytes));
        // The two records fall in different hours, so they are stored as two hourly rows.
        Assert.Equal([100L, 50L], db.UsageHours(now.AddDays(-1), now.AddDays(1), "a").Select(h => h.DownBytes));
        // A null app list totals all apps. An empty list matches none.
        Assert.Equal((150L, 2L), db.TotalSince(now.AddHours(-1), null));
        Assert.Equal((0L, 0L), db.TotalSince(now.AddHours(-1), []));
    }
}
