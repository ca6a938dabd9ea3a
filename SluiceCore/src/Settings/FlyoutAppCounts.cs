// The numbers of apps the flyout can list, as the appearance settings offer them.
namespace Sluice.Core.Settings;

public static class FlyoutAppCounts
{
    public static IReadOnlyList<int> All { get; } = [5, 10, 15, 20];

    /// <summary>The listed count nearest to a saved one; a tie takes the smaller.</summary>
    public static int Clamp(int count) => All.MinBy(c => Math.Abs(c - count));
}
