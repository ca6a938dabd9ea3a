/*
 * Builds the flyout's row list and shortens paths for display. Arrange walks the traffic list
 * several times, sharing one set of placed app keys so each app shows at most once: grouped
 * members first, then priority apps, then the rest. Groups can add zero-rate rows for members
 * without traffic, marked by a minimum last-active time that IsQuiet detects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sluice.Core.Limits;

namespace Sluice.Core.Traffic;

/// <summary>One thing in the flyout: a group header or an app row, and whether an app sits in a group.</summary>
public sealed record FlyoutEntry(AppGroup? Group, AppRate? App, bool InGroup = false)
{
    /// <summary>
    /// Identifies the entry for collapsing — a group and an app can share a row slot without
    /// being the same thing, so the two live in separate namespaces.
    /// </summary>
    public string Key => Group is not null ? GroupKey(Group) : App!.App.Key;

    public static string GroupKey(AppGroup group) => "group:" + group.Id;
}

/// <summary>
/// Which apps the flyout shows, and in what order. Groups come first, each packing its
/// members together under its header; then apps marked as priority; then everything else
/// in the order given.
/// </summary>
public static class FlyoutLayout
{
    public static IReadOnlyList<FlyoutEntry> Arrange(
        IReadOnlyList<AppRate> top, IEnumerable<AppGroup> groups, Func<string, bool> isPriority)
    {
        var entries = new List<FlyoutEntry>();
        // placed.Add inside each Where both filters and records, so an app in two groups appears
        // only under the first one.
        var placed = new HashSet<string>();

        // A group with members still gets its header even when every member was already placed by
        // an earlier group.
        foreach (var group in groups.Where(g => g.Apps.Count > 0))
        {
            entries.Add(new FlyoutEntry(group, null));

            // Live members in traffic order, then the quiet ones.
            foreach (var rate in top.Where(r => group.Contains(r.App.Key) && placed.Add(r.App.Key)))
                entries.Add(new FlyoutEntry(null, rate, InGroup: true));
            foreach (var app in group.Apps.Where(a => placed.Add(a.Key)))
                entries.Add(new FlyoutEntry(null, Quiet(app), InGroup: true));
        }

        // Only apps present in top can show as priority; a priority app with no traffic is not
        // listed here.
        foreach (var rate in top.Where(r => isPriority(r.App.Key) && placed.Add(r.App.Key)))
            entries.Add(new FlyoutEntry(null, rate));

        foreach (var rate in top.Where(r => placed.Add(r.App.Key)))
            entries.Add(new FlyoutEntry(null, rate));

        return entries;
    }

    /// <summary>
    /// A zero-rate row for a group member that isn't moving any traffic, so it can use the
    /// same row template as a live app.
    /// </summary>
    public static AppRate Quiet(Rules.AppRef app) =>
        new(new AppIdentity(app.Key, app.ExePath, app.DisplayName), 0, 0, DateTime.MinValue, 0, 0);

    /// <summary>A quiet row (see <see cref="Quiet"/>).</summary>
    public static bool IsQuiet(AppRate rate) => rate.LastActiveUtc == DateTime.MinValue;
}

/// <summary>Long paths shortened: keep the drive and the file, drop whatever can go.</summary>
public static class PathFormat
{
    /// <summary>
    /// <c>C:\Program Files (x86)\Steam\steamapps\common\…\StellarPointGame.exe</c> keeps the
    /// drive and the last folders — the middle is background.
    /// </summary>
    public static string Compact(string path, int max = 46)
    {
        // Example with max 12: C:\aa\bb\cc\d.exe keeps d.exe, then cc\d.exe would need 3 + 2 + 8 =
        // 13, which exceeds 12, so the result is C:\…\d.exe.
        if (path.Length <= max)
            return path;

        var root = Path.GetPathRoot(path) ?? "";
        var parts = path[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return path;

        // The drive, then as many folders from the end as fit.
        var tail = parts[^1];
        // Folders are taken only from the end, and the loop stops at the first one that doesn't
        // fit; the last part is kept even if it alone exceeds max.
        for (var i = parts.Length - 2; i >= 0; i--)
        {
            var candidate = parts[i] + "\\" + tail;
            if (root.Length + 2 + candidate.Length > max)
                break;
            tail = candidate;
        }
        return root + "…\\" + tail;
    }
}
