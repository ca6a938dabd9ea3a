/*
 * Builds the shared pools for one direction. The priority share becomes one pool that covers every
 * app except the priority keys. Each group that has apps and a limited step becomes a pool with
 * the id "group:" plus the group id, and its rate comes from the ladder for that direction.
 */
namespace Sluice.Core.Limits;

/// Turns the priority share and the user's groups into the shared pools one direction enforces.
public static class SharedBudgets
{
    public static IReadOnlyList<SharedBudget> For(bool download, PriorityShare? priority, IEnumerable<AppGroup> groups,
        LimitLadder ladder)
    {
        var budgets = new List<SharedBudget>();
        if (priority is not null)
            budgets.Add(new SharedBudget("priority",
                download ? priority.DownBytesPerSecond : priority.UpBytesPerSecond,
                priority.PriorityKeys, KeysAreExempt: true));

        // Empty groups and groups at an unlimited step add no pool.
        foreach (var group in groups.Where(g => g.Apps.Count > 0 && LimitSteps.IsLimited(g.Step)))
        {
            // A null ladder rate becomes 0, which DownloadShaper.Decide treats as a block.
            var rate = (download ? ladder.DownBytesPerSecond(group.Step) : ladder.UpBytesPerSecond(group.Step)) ?? 0;
            budgets.Add(new SharedBudget("group:" + group.Id, rate, group.Apps.Select(a => a.Key).ToHashSet()));
        }
        return budgets;
    }

    /// The names of every group the app belongs to.
    public static IReadOnlyList<string> GroupNames(IEnumerable<AppGroup> groups, string appKey)
        => groups.Where(g => g.Contains(appKey)).Select(g => g.Name).ToList();
}
