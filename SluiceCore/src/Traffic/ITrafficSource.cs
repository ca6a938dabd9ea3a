/*
 * Supplies per-app traffic figures: Start begins collection, Sample returns per-app rates over the
 * elapsed seconds, and Resolve maps a process id to an app.
 */
namespace Sluice.Core.Traffic;

/// <summary>Where per-app traffic figures come from.</summary>
public interface ITrafficSource : IDisposable
{
    string? Error { get; }
    ConnectionTracker Connections { get; }
    AppIdentity? Resolve(int pid);
    void Start();
    IReadOnlyList<AppRate> Sample(double elapsedSeconds, DateTime nowUtc);
}
