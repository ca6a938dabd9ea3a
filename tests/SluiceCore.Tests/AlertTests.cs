/*
 * Each test runs against an in-memory database. An AlertCenter, built from that database, a
 * TrafficLog on it and a settings getter, decides in Raise whether an alert is stored, counts
 * stored alerts as unread and logs an "Alert" activity line. The tests cover per-type toggles and
 * cooldowns keyed by evidence, BandwidthWatcher raising only after a sustained rate, and
 * AppWatcher raising new-app and changed-file alerts once its Fingerprinted event fires.
 */
using Sluice.Core.Alerts;
using Sluice.Core.Storage;
using Sluice.Core.Traffic;

namespace Sluice.Core.Tests;

public class AlertTests
{
    [Fact]
    public void A_raised_alert_is_stored_counted_unread_then_marked_read()
    {
        using var db = SluiceDatabase.InMemory();
        var settings = new AlertSettings();
        // Settings come through a lambda, so edits made later to the same object take effect on
        // the next Raise.
        var alerts = new AlertCenter(db, new TrafficLog(db), () => settings);
        Alert? seen = null;
        alerts.Raised += a => seen = a;

        Assert.True(alerts.Raise(AlertType.DnsChanged, "DNS servers changed", "now 1.1.1.1", appKey: "k"));
        var stored = Assert.Single(db.Alerts(DateTime.UtcNow.AddMinutes(-1)));
        // The alert passed to Raised carries the same Id as the stored row.
        Assert.Equal((seen!.Id, "now 1.1.1.1", "k"), (stored.Id, stored.Detail, stored.AppKey));
        Assert.Equal(1, db.UnreadAlerts());
        Assert.Contains(db.Activity(DateTime.UtcNow.AddMinutes(-1), "Alert"), e => e.Message.Contains("DNS servers changed"));
        db.MarkAlertsRead();
        Assert.Equal(0, db.UnreadAlerts());
        Assert.True(db.Alerts(DateTime.UtcNow.AddMinutes(-1)).Single().Read);
    }

    [Fact]
    public void Alerts_respect_their_toggle_and_cooldown()
    {
        using var db = SluiceDatabase.InMemory();
        var settings = new AlertSettings();
        var alerts = new AlertCenter(db, new TrafficLog(db), () => settings);
        // Camera alerts are off in a fresh AlertSettings, so Raise returns false and nothing is
        // stored.
        Assert.False(alerts.Raise(AlertType.Camera, "camera", ""));
        settings.Enabled[AlertType.Camera] = true;
        settings.Enabled[AlertType.NewApp] = false;
        Assert.False(alerts.Raise(AlertType.NewApp, "new", ""));
        Assert.True(alerts.Raise(AlertType.Camera, "camera", "", evidence: "zoom", cooldown: TimeSpan.FromMinutes(1)));
        // Same type and same evidence within the one-minute cooldown is refused. Different
        // evidence on the next line is accepted, which leaves two unread alerts.
        Assert.False(alerts.Raise(AlertType.Camera, "camera again", "", evidence: "zoom", cooldown: TimeSpan.FromMinutes(1)));
        Assert.True(alerts.Raise(AlertType.Camera, "camera", "", evidence: "teams", cooldown: TimeSpan.FromMinutes(1)));
        Assert.Equal(2, db.UnreadAlerts());
    }

    [Fact]
    public void Bandwidth_alert_needs_ten_seconds_over_the_line()
    {
        using var db = SluiceDatabase.InMemory();
        // The line is 1 MB/s. Each Rate(2 << 20) is 2 MiB/s, and the 100-byte sample at 5 s breaks
        // the run.
        var settings = new AlertSettings { BandwidthMegabytesPerSecond = 1 };
        var watcher = new BandwidthWatcher(new AlertCenter(db, new TrafficLog(db), () => settings));
        var app = new AppIdentity("a", "a", "A");
        var t0 = DateTime.UtcNow;
        AppRate Rate(double down) => new(app, down, 0, t0);
        watcher.Check([Rate(2 << 20)], t0);
        watcher.Check([Rate(100)], t0.AddSeconds(5));
        watcher.Check([Rate(2 << 20)], t0.AddSeconds(6));
        watcher.Check([Rate(2 << 20)], t0.AddSeconds(12));
        // The run that started at 6 s is only 6 s long at 12 s, so no alert yet.
        Assert.Equal(0, db.UnreadAlerts());
        watcher.Check([Rate(2 << 20)], t0.AddSeconds(16));
        watcher.Check([Rate(2 << 20)], t0.AddSeconds(17));
        // The run reaches ten seconds at 16 s. Single shows the checks at 16 s and 17 s give one
        // alert between them.
        Assert.Equal("A is using a lot of bandwidth", Assert.Single(db.Alerts(t0.AddMinutes(-1))).Title);
    }

    [Fact]
    public void App_watcher_alerts_on_a_new_app_and_on_a_changed_file()
    {
        using var db = SluiceDatabase.InMemory();
        // Only "old" is known, so "tool" counts as new.
        db.RecordApps([new AppIdentity("old", "old", "Old")], DateTime.UtcNow);
        var alerts = new AlertCenter(db, new TrafficLog(db), () => new AlertSettings());
        // A real temp file stands in as the executable, so fingerprinting reads real content.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "version 1");
        var app = new AppIdentity("tool", path, "Tool");
        using var printed = new SemaphoreSlim(0);
        using (var watcher = new AppWatcher(db, alerts))
        {
            // The test waits until fingerprinting has signalled before checking the database.
            watcher.Fingerprinted += (_, _) => printed.Release();
            watcher.Check([app]);
            Assert.True(printed.Wait(TimeSpan.FromSeconds(5)));
        }
        Assert.Equal(AlertType.NewApp, Assert.Single(db.Alerts(DateTime.UtcNow.AddMinutes(-1))).Type);

        // Recording the app makes it known, so the changed content yields AppChanged and not
        // NewApp. A text file is unsigned, hence the detail text.
        db.RecordApps([app], DateTime.UtcNow);
        File.WriteAllText(path, "version 2, longer");
        using (var watcher = new AppWatcher(db, alerts))
        {
            watcher.Fingerprinted += (_, _) => printed.Release();
            watcher.Check([app]);
            Assert.True(printed.Wait(TimeSpan.FromSeconds(5)));
        }
        // Index 0 is the AppChanged alert, ahead of the earlier NewApp one.
        var changed = db.Alerts(DateTime.UtcNow.AddMinutes(-1))[0];
        Assert.Equal(AlertType.AppChanged, changed.Type);
        Assert.Contains("Neither version is signed.", changed.Detail);
        File.Delete(path);
    }
}
