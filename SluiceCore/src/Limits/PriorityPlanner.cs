/*
 * Turns the priority apps, the running executables, the line speed, a strength and the pause flag
 * into a PriorityStatus. Plan tests its cases in a fixed order: no apps, no line speed, paused,
 * nothing running. Only after all four does it cap the other apps at a fraction of the line, which
 * OthersShare supplies and Describe words as the part kept free.
 */
using Sluice.Core.Rules;
using Sluice.Core.Traffic;

namespace Sluice.Core.Limits;

public static class PriorityPlanner
{
    /// <summary>
    /// The fraction of the line the <i>other</i> apps are left.
    /// </summary>
    public static double OthersShare(PriorityStrength strength) => strength switch
    {
        PriorityStrength.Light => 0.85,
        PriorityStrength.Strong => 0.50,
        _ => 0.70
    };

    /// <summary>
    /// Shows the complement of the others' share: Strong leaves 0.50, so it reads "Strong: keep 50
    /// % free", and Light reads 15 %.
    /// </summary>
    public static string Describe(PriorityStrength strength) =>
        $"{strength}: keep {Math.Round((1.0 - OthersShare(strength)) * 100):0} % free";

    /// <summary>
    /// Works out what the other apps are held to while any priority app is running, based on
    /// the line speed in <paramref name="ladder"/>.
    /// </summary>
    public static PriorityStatus Plan(
        IReadOnlyList<AppRef> apps,
        IReadOnlySet<string> runningExeNames,
        LimitLadder ladder,
        PriorityStrength strength,
        bool active)
    {
        if (apps.Count == 0)
        {
            return PriorityStatus.None;
        }

        // An app counts as running when its exe name is in the set.
        var running = apps.Where(a => runningExeNames.Contains(a.ExeName)).ToList();

        if (!ladder.HasLink)
        {
            return new PriorityStatus(
                Share: null,
                Running: running,
                State: PriorityState.NeedsLineSpeed,
                Text: "Enter your line speed so Sluice knows how much of it to keep free for your " +
                      "priority apps.");
        }

        if (!active)
        {
            return new PriorityStatus(
                Share: null,
                Running: running,
                State: PriorityState.Paused,
                Text: "Limits are paused, so nothing is held back for your priority apps.");
        }

        if (running.Count == 0)
        {
            return new PriorityStatus(
                Share: null,
                Running: running,
                State: PriorityState.Waiting,
                Text: "Waiting: none of your priority apps is running. Other apps aren't held back " +
                      "until one starts.");
        }

        var others = OthersShare(strength);

        // Each direction is floored at 16,384 B/s: a down line of 10,485,760 B/s at the default
        // 0.70 gives 7,340,032, while a 20,000 B/s line gives 14,000, which is raised to 16,384.
        var down = Math.Max(LimitLadder.MinimumBytesPerSecond, (long)(ladder.DownLinkBytesPerSecond * others));
        var up = Math.Max(LimitLadder.MinimumBytesPerSecond, (long)(ladder.UpLinkBytesPerSecond * others));

        // The share keys every priority app, running or not.
        var keys = apps.Select(a => a.Key).ToHashSet();
        var names = string.Join(", ", running.Select(a => a.DisplayName));
        // The verb agrees with how many priority apps are running.
        var agree = running.Count == 1 ? "is" : "are";

        return new PriorityStatus(
            Share: new PriorityShare(keys, down, up),
            Running: running,
            State: PriorityState.InForce,
            Text: $"{names} {agree} running: every other app shares " +
                  $"{others * 100:0} % of the line " +
                  $"(↓ {RateFormat.Format(down)} · ↑ {RateFormat.Format(up)}).");
    }
}
