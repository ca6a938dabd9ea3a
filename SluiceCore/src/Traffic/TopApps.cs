/*
 * Picks and orders the rows of an app list. Hidden apps are filtered out and the rest are ranked
 * by the chosen direction. Limited apps get places first, up to count, and unlimited ones fill
 * what remains. The result keeps the ranked order and is re-sorted by name only for
 * FlyoutSort.Name.
 */
using Sluice.Core.Settings;

namespace Sluice.Core.Traffic;

/// <summary>
/// The flyout's list: the most active apps, but never a limited one crowded out by them.
/// </summary>
public static class TopApps
{
    /// <summary>
    /// The apps to show: at most <paramref name="count"/>, limited apps first in line for a
    /// place and the most active unlimited ones filling the rest, in one list.
    ///
    /// Download and Upload rank by that one rate, Total (the default) by both; ties go to the
    /// higher total, then to the name. Name lists the chosen apps alphabetically.
    /// </summary>
    public static IReadOnlyList<AppRate> Select(IEnumerable<AppRate> rates, Func<string, bool> isLimited, int count = 10, FlyoutSort sort = FlyoutSort.Total, Func<string, bool>? isHidden = null)
    {
        Func<AppRate, double> weight = sort switch
        {
            FlyoutSort.Download => static r => r.DownBytesPerSecond,
            FlyoutSort.Upload => static r => r.UpBytesPerSecond,
            _ => static r => r.TotalBytesPerSecond,
        };
        // Hidden apps are removed before ranking.
        var all = rates.Where(r => isHidden is null || !isHidden(r.App.Key))
            .OrderByDescending(weight)
            .ThenByDescending(r => r.TotalBytesPerSecond)
            .ThenBy(r => r.App.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // With count 10 and twelve limited apps, the ten highest-ranked limited apps take every
        // place and no unlimited app appears. With three limited apps, seven unlimited ones join
        // them.
        var limited = all.Where(r => isLimited(r.App.Key)).Take(count).ToList();
        var unlimited = all.Where(r => !isLimited(r.App.Key)).Take(count - limited.Count);
        var show = limited.Concat(unlimited).ToHashSet();
        // The chosen rows keep their ranked order, so limited rows are not pulled to the top.
        var kept = all.Where(show.Contains);
        return sort == FlyoutSort.Name
            ? kept.OrderBy(r => r.App.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList()
            : kept.ToList();
    }
}
