/*
 * Turns preset steps into download and upload byte rates. ForLink scales nine link fractions by
 * the measured speeds, with a floor. Default takes fixed rates from LimitSteps and sets the link
 * speeds to 0, so HasLink is false. Value turns the open step into null, meaning no cap. Label,
 * UpLabel and Describe show either LimitSteps' own labels or formatted rates, depending on whether
 * a link was measured.
 */
using Sluice.Core.Traffic;

namespace Sluice.Core.Limits;

/// The preset table as byte rates. Presets 1–9 are fractions of the measured link — what a
/// given percentage means on your wire, not a number typed into vacuum — and open (10) imposes
/// no cap at all, in both directions.
public sealed class LimitLadder
{
    /// The floor for any preset scaled from a link.
    public const long MinimumBytesPerSecond = 16_384;

    /// <summary>
    /// This initializer runs before LinkFractions is assigned, since that field is declared later,
    /// so FromSteps must not read it.
    /// </summary>
    public static LimitLadder Default { get; } = FromSteps();

    /// What each preset entry means on a link of this speed: presets are percentages, and the
    /// percentages travel as fractions.
    private static readonly double[] LinkFractions = [0.02, 0.05, 0.10, 0.15, 0.25, 0.35, 0.50, 0.70, 0.90];

    /// <summary>
    /// Indexed by step. In a scaled table, entry 0 stays 0, which the shaper treats as a block.
    /// </summary>
    private readonly long[] _down;
    private readonly long[] _up;

    private LimitLadder(long[] down, long[] up, long downLink, long upLink)
    {
        _down = down;
        _up = up;
        DownLinkBytesPerSecond = downLink;
        UpLinkBytesPerSecond = upLink;
    }

    /// <summary>Nominal link speed in bytes/s — the denominator the share readout uses. 0 until measured.</summary>
    public long DownLinkBytesPerSecond { get; }

    /// <summary>
    /// Only ForLink sets this to a positive value, and only together with the download speed, so
    /// LinkShare's division by it under HasLink never divides by zero.
    /// </summary>
    public long UpLinkBytesPerSecond { get; }

    /// Presets are fractions of a link — without one there's nothing to take a fraction of.
    public bool HasLink => DownLinkBytesPerSecond > 0;

    /// The directions differ only when both were measured; otherwise there's no upload number to show.
    public bool SplitsDirections => HasLink && DownLinkBytesPerSecond != UpLinkBytesPerSecond;

    /// Tiers derived from a measured link: a percentage means something on the wire actually in front of you.
    public static LimitLadder ForLink(double downloadMbps, double uploadMbps)
    {
        // Either speed missing falls back to Default, so a ladder has a link only when both
        // directions were measured.
        if (downloadMbps <= 0 || uploadMbps <= 0) return Default;

        // 100 Mbps becomes 100,000,000 / 8 = 12,500,000 B/s, with any fraction truncated.
        var down = MbpsToBytesPerSecond(downloadMbps);
        var up = MbpsToBytesPerSecond(uploadMbps);
        return new LimitLadder(Scale(down), Scale(up), down, up);
    }

    /// Megabits per second as the bytes per second the table and the limiter think in. 10⁶ not
    /// 1024² — a connection's speed is sold in the former, and a 10 Mbps line is the same 10% at either.
    public static long MbpsToBytesPerSecond(double mbps) => (long)(mbps * 1_000_000 / 8);

    public long? DownBytesPerSecond(int step) => Value(_down, step);
    public long? UpBytesPerSecond(int step) => Value(_up, step);

    /// What a step means now, for the pickers and the list — the step's own label until a link
    /// is measured, and for the block and open steps.
    public string Label(int step)
    {
        step = LimitSteps.Clamp(step);
        if (!HasLink || step is 0 or LimitSteps.OpenStep) return LimitSteps.Label(step);
        // Only steps 1 to 9 reach this point, where a scaled rate exists.
        return RateFormat.Format(_down[step]);
    }

    /// The upload half of a preset — null unless the directions differ and the step is a scaled one.
    public string? UpLabel(int step)
    {
        step = LimitSteps.Clamp(step);
        if (!SplitsDirections || step is 0 or LimitSteps.OpenStep) return null;
        return RateFormat.Format(_up[step]);
    }

    /// The sentence for the Settings legend, with the link percentage once there's a link to mean it on.
    public string Describe(int step)
    {
        step = LimitSteps.Clamp(step);
        var down = Label(step);
        var up = UpLabel(step);
        var words = up is null ? down : "↓ " + down + " · ↑ " + up;
        // Step 3 adds LinkFractions[2] * 100 = 10, shown as " (10 %)".
        return HasLink && step is not (0 or LimitSteps.OpenStep)
            ? words + $" ({LinkFractions[step - 1] * 100:0} %)"
            : words;
    }

    /// How much of the measured link an app's pair of effective caps takes up, in whole percent.
    /// 0 without a link — the readout is a readout of something measured, never anything else.
    public double LinkShare(double downBytesPerSecond, double upBytesPerSecond)
        => HasLink
            ? Math.Clamp(Math.Round(Math.Max(downBytesPerSecond / DownLinkBytesPerSecond,
                                            upBytesPerSecond / UpLinkBytesPerSecond) * 100), 0, 100)
            : 0;

    private static long? Value(long[] table, int step)
    {
        step = LimitSteps.Clamp(step);
        // Clamping keeps out-of-range steps inside the table before it is indexed.
        return step == LimitSteps.OpenStep ? null : table[step];
    }

    private static long[] Scale(long link)
    {
        var table = new long[LimitSteps.Count];
        // Steps 1 to OpenStep - 1 take LinkFractions[step - 1], so the loop needs OpenStep - 1
        // fractions.
        for (var step = 1; step < LimitSteps.OpenStep; step++)
            table[step] = Math.Max(MinimumBytesPerSecond, (long)(link * LinkFractions[step - 1]));
        table[LimitSteps.OpenStep] = long.MaxValue; // unreachable through Value(); never consulted
        return table;
    }

    private static LimitLadder FromSteps()
    {
        // A step with no fixed rate gets long.MaxValue. Both directions share the one table, and
        // the link speeds are 0.
        var table = Enumerable.Range(0, LimitSteps.Count)
            .Select(step => LimitSteps.BytesPerSecond(step) ?? long.MaxValue)
            .ToArray();
        return new LimitLadder(table, table, 0, 0);
    }
}
