/*
 * Carries one sampled app row. The total is computed on each read as download plus upload and is
 * never stored.
 */
namespace Sluice.Core.Traffic;

/// <summary>One app's smoothed speeds, with the raw bytes of the sample behind them.</summary>
public sealed record AppRate(
    AppIdentity App,
    double DownBytesPerSecond,
    double UpBytesPerSecond,
    DateTime LastActiveUtc,
    long DownBytes = 0,
    long UpBytes = 0)
{
    public double TotalBytesPerSecond => DownBytesPerSecond + UpBytesPerSecond;
}
