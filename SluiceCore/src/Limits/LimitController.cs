/*
 * Drives three limiters: QoS policies for per-app upload caps, a WinDivert download limiter with
 * per-app and shared pools, and a WinDivert upload limiter that holds only shared pools. Apply
 * stores the latest request under _gate and signals a background worker. The worker waits, copies
 * the newest request, pushes it to all three limiters, records any failure and raises
 * StatusChanged on its own thread. Dispose wakes the worker, waits for it to finish, then shuts
 * the limiters down.
 */
using Sluice.Core.Settings;
using Sluice.Core.Traffic;

namespace Sluice.Core.Limits;

/// Owns the limiters and applies AppLimitSetting lists to them.
public sealed class LimitController : ILimitController, IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// An auto-reset event turns several Set calls made before the next WaitOne into a single wake.
    /// </summary>
    private readonly AutoResetEvent _requested = new(false);
    private readonly QosUploadLimiter _upload;
    private readonly WinDivertDownloadLimiter _download;
    private readonly WinDivertDownloadLimiter _uploadShare;
    private readonly Thread _worker;

    // The worker reads these under _gate, never the property.
    private List<AppLimitSetting>? _pending;
    private LimitLadder _ladder = LimitLadder.Default;
    private PriorityShare? _share;
    private IReadOnlyList<AppGroup> _groups = Array.Empty<AppGroup>();
    private volatile string? _unexpectedError;

    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(200);

    // The worker holds back 200ms after a change request and applies the freshest
    // list it has — toggling rows fast mustn't queue a burst of WinDivert opens/closes.
    public LimitController(IQosPolicyStore qos, ProcessResolver resolver)
    {
        _upload = new QosUploadLimiter(qos);
        _download = new WinDivertDownloadLimiter(resolver, isUpload: false);
        _uploadShare = new WinDivertDownloadLimiter(resolver, isUpload: true);
        _worker = new Thread(Work) { IsBackground = true, Name = "Sluice limits" };
        _worker.Start();
    }

    public event Action? StatusChanged;
    /// <summary>
    /// A failure inside the worker hides the QoS limiter's own error.
    /// </summary>
    public string? UploadError => _unexpectedError ?? _upload.Error;
    public string? DownloadError => _download.Error ?? _uploadShare.Error;

    public bool UsesPacketDriver => true;

    public void Apply(bool enabled, IEnumerable<AppLimitSetting> limits, LimitLadder ladder, PriorityShare? share = null,
        IEnumerable<AppGroup>? groups = null)
    {
        // When limits are off, an empty list is still applied, so every existing cap is removed
        // rather than left in place.
        var desired = enabled ? limits.Where(l => LimitSteps.IsLimited(l.Step)).ToList() : new List<AppLimitSetting>();
        lock (_gate)
        {
            _pending = desired;
            _ladder = ladder;
            _share = enabled ? share : null; // turning limits off turns the share off too
            // The groups and their Apps lists are copied, so later edits by the caller don't reach
            // the worker; the AppRef items themselves are still shared.
            _groups = enabled && groups is not null
                ? groups.Select(g => new AppGroup { Id = g.Id, Name = g.Name, Step = g.Step, Apps = g.Apps.ToList() }).ToList()
                : new List<AppGroup>();
        }
        _requested.Set();
    }

    private void Work()
    {
        _upload.RemoveAll(); // a crash mustn't leave a stale cap behind that we no longer track
        while (true)
        {
            _requested.WaitOne();
            if (_disposed) return;

            // The sleep happens outside the lock, so Apply calls during it overwrite _pending and
            // the last one wins. Their Set also causes one extra wake, which then finds _pending
            // null.
            Thread.Sleep(Debounce);

            List<AppLimitSetting>? desired;
            LimitLadder ladder;
            PriorityShare? share;
            IReadOnlyList<AppGroup> groups;
            lock (_gate)
            {
                desired = _pending;
                ladder = _ladder;
                share = _share;
                groups = _groups;
                _pending = null;
            }
            if (desired is null) continue;

            try
            {
                // ToDictionary throws on a duplicate app key; the catch below turns that into
                // UploadError text, and any limiter not yet reached keeps its previous settings.
                _download.Apply(desired.ToDictionary(l => l.Key, l => ladder.DownBytesPerSecond(l.Step)!.Value),
                    SharedBudgets.For(true, share, groups, ladder));
                // Per-app upload caps go through QoS policies instead, so the upload packet
                // limiter only enforces the shared pools.
                _uploadShare.Apply(new Dictionary<string, long>(), SharedBudgets.For(false, share, groups, ladder));
                // Apps without an executable path get no per-app upload cap.
                _upload.Apply(desired.Where(l => l.ExePath is not null)
                                    .Select(l => new UploadLimit(l.ExePath!, ladder.UpBytesPerSecond(l.Step)!.Value))
                                    .ToList());
                _unexpectedError = null;
            }
            catch (Exception ex) { _unexpectedError = "Couldn't apply limits: " + ex.Message; }

            // This runs after failures as well as successes, and on the worker thread, not the
            // caller's.
            StatusChanged?.Invoke();
        }
    }

    // Stopping joins the worker before the limiters are disposed.
    private volatile bool _disposed;
    public void Dispose()
    {
        _disposed = true;
        _requested.Set();
        // After 5 s disposal goes on even if the worker is still applying; the wake event is then
        // left to it, so its next wait still finds it and ends.
        var ended = _worker.Join(TimeSpan.FromSeconds(5));
        _download.Dispose();
        _uploadShare.Dispose();
        // Removing the QoS policies here means no upload cap outlives the controller.
        _upload.RemoveAll();
        if (ended) _requested.Dispose();
    }
}
