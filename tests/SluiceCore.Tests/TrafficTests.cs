using Sluice.Core.Traffic;

namespace Sluice.Core.Tests;

public class TrafficTests
{
    [Fact]
    public void Aggregator_folds_pids_of_one_app_into_one_rate_and_smooths_the_next_sample()
    {
        var browser = new AppIdentity("c:\\b.exe", "C:\\b.exe", "b");
        var agg = new TrafficAggregator(pid => pid is 1 or 2 ? browser : null);
        var t0 = DateTime.UtcNow;
        agg.Add(1, 3000, 100);
        agg.Add(2, 1000, 100);
        agg.Add(9, 5000, 5000); // resolves to nothing: dropped
        var first = Assert.Single(agg.Sample(2, t0));
        Assert.Equal(2000, first.DownBytesPerSecond);
        Assert.Equal(100, first.UpBytesPerSecond);

        agg.Add(1, 4000, 0);
        var second = Assert.Single(agg.Sample(1, t0.AddSeconds(1)));
        Assert.Equal(0.6 * 4000 + 0.4 * 2000, second.DownBytesPerSecond, 3);
    }
}
