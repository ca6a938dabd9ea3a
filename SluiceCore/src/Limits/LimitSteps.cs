/*
 * Maps a step from 0 to 10 onto a label and a byte rate held in one private table. Every public
 * method clamps the step first, so no input can index past the table, and Blocked and Unlimited
 * are the only special ends.
 */
namespace Sluice.Core.Limits;

/// <summary>
/// One table of bandwidth steps, shared by everything that lets the user cap an app.
/// </summary>
public static class LimitSteps
{
    /// <summary>0 = Blocked, 1..9 = Limited, 10 = Unlimited.</summary>
    public const int Blocked = 0;
    public const int Unlimited = 10;
    public const int OpenStep = Unlimited;
    public const int Count = Unlimited + 1;

    /// <summary>
    /// Out-of-range steps pin to the nearest end: -3 becomes Blocked and 12 becomes Unlimited.
    /// </summary>
    public static int Clamp(int step) => Math.Clamp(step, Blocked, Unlimited);

    public static string Label(int step) => Steps[Clamp(step)].Label;

    /// <summary>
    /// The raw bytes/second for a step, or <c>null</c> for Unlimited. Blocked is 0.
    /// </summary>
    public static long? BytesPerSecond(int step)
    {
        step = Clamp(step);
        return step == Unlimited ? null : Steps[step].BytesPerSecond;
    }

    /// <summary>
    /// Blocked counts as limited, because only step 10 is excluded.
    /// </summary>
    public static bool IsLimited(int step) => Clamp(step) != Unlimited;

    /// <summary>
    /// The ladder. Blocked, nine limited steps from 64 KB/s to 50 MB/s, then Unlimited.
    /// </summary>
    private static readonly (string Label, long BytesPerSecond)[] Steps =
    [
        ("Blocked", 0L),
        ("64 KB/s", 65_536L),
        ("256 KB/s", 262_144L),
        ("512 KB/s", 524_288L),
        ("1 MB/s", 1_048_576L),
        ("2 MB/s", 2_097_152L),
        ("5 MB/s", 5_242_880L),
        ("10 MB/s", 10_485_760L),
        ("25 MB/s", 26_214_400L),
        ("50 MB/s", 52_428_800L),
        ("Unlimited", long.MaxValue)
    ];
}
