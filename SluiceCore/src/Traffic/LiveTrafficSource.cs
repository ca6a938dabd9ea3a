/*
 * Wires a process resolver, a traffic aggregator and an ETW monitor into one traffic source. The
 * aggregator resolves PIDs through the same resolver that Resolve exposes. The monitor is built
 * around the aggregator and the connection tracker, and Sample reads the aggregator's rates.
 * Disposing disposes only the monitor.
 */
namespace Sluice.Core.Traffic;

/// <summary>The kernel ETW monitor's rates, as the injected traffic port's implementation.</summary>
public sealed class LiveTrafficSource : ITrafficSource, IDisposable
{
    private readonly ProcessResolver _resolver;
    private readonly TrafficAggregator _aggregator;
    private readonly EtwTrafficMonitor _monitor;
    public ConnectionTracker Connections { get; } = new();

    public LiveTrafficSource(ProcessResolver resolver)
    {
        _resolver = resolver;
        _aggregator = new TrafficAggregator(resolver.Resolve);
        _monitor = new EtwTrafficMonitor(_aggregator, Connections);
    }

    public string? Error => _monitor.Error;

    public AppIdentity? Resolve(int pid) => _resolver.Resolve(pid);

    public void Start() => _monitor.Start();

    public IReadOnlyList<AppRate> Sample(double elapsedSeconds, DateTime nowUtc)
        => _aggregator.Sample(elapsedSeconds, nowUtc);

    public void Dispose() => _monitor.Dispose();
}
