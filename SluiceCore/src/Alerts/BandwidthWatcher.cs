/*
 * Raises a bandwidth alert for each app whose combined up and down rate stays at or above the
 * configured line for 10 seconds running. Check gets the latest per-app rates and the sample time.
 * _aboveSince remembers when each app crossed the line, and a sample under the line clears that
 * entry.
 */
using Sluice.Core.Traffic;

namespace Sluice.Core.Alerts;

/// <summary>
/// "This app is taking most of the line."
///
/// The whole point of Sluice is that it goes QUIET - you never hear from it
/// until something is worth your attention. A spike alone would alert on every
/// video and every download, which is exactly the app everyone tries and then
/// uninstalls. So "a lot" has to mean a lot, SUSTAINED: over the line for
/// several seconds running.
///
/// And each app alerts at most once every 30 minutes - a badly behaved app
/// downloading for an hour is a couple of alerts, not 360.
/// </summary>
public sealed class BandwidthWatcher
{
    private static readonly TimeSpan Sustain = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(30);

    private readonly AlertCenter _alerts;
    private readonly Dictionary<string, DateTime> _aboveSince = new();

    public BandwidthWatcher(AlertCenter alerts) => _alerts = alerts;

    public void Check(IReadOnlyList<AppRate> rates, DateTime nowUtc)
    {
        // Converts the setting from megabytes to bytes per second; 5 becomes 5,242,880. Zero or
        // less turns the alert off.
        var limitBytes = _alerts.Settings.BandwidthMegabytesPerSecond * 1024 * 1024;
        if (limitBytes <= 0)
        {
            return;
        }

        foreach (var rate in rates)
        {
            if (rate.TotalBytesPerSecond < limitBytes)
            {
                // Under the line resets the clock - a spike that ends doesn't count.
                _aboveSince.Remove(rate.App.Key);
                continue;
            }

            if (!_aboveSince.TryGetValue(rate.App.Key, out var since))
            {
                _aboveSince[rate.App.Key] = since = nowUtc;
            }

            // Trace: samples over the line at t=0 (the clock starts), t=5 (5 s, skipped) and t=10
            // (10 s is not under Sustain) raise the alert at the third sample.
            if (nowUtc - since < Sustain)
            {
                continue;
            }

            // Every later sample still over the line calls Raise again, passing the app key and
            // the 30-minute Cooldown each time.
            _alerts.Raise(
                AlertType.Bandwidth,
                $"{rate.App.DisplayName} is using a lot of bandwidth",
                $"{RateFormat.Format(rate.DownBytesPerSecond)} down and {RateFormat.Format(rate.UpBytesPerSecond)} up for over 10 seconds.",
                appKey: rate.App.Key,
                evidence: rate.App.Key,
                cooldown: Cooldown);
        }
    }
}
