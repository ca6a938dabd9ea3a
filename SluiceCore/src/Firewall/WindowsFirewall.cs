/*
 * The live firewall controller: the packet gate decides Ask and Lockdown, and the host firewall
 * rules hold the per-app blocks and the remote port. Store failures are reported through Error.
 */
using Sluice.Core.Rules;
using Sluice.Core.Traffic;

namespace Sluice.Core.Firewall;

/// <summary>
/// Keeps the mode and the allowed and blocked apps under one lock, writes the blocks to the host
/// firewall through FirewallRules and passes mode and keys to the packet gate. Each change updates
/// the sets first, then the store, then the gate, and StatusChanged is raised after the store write
/// and again after the gate. The gate's connection requests are passed straight on to this class's
/// subscribers.
/// </summary>
public sealed class WindowsFirewall : IFirewallController
{
    private readonly WinDivertPacketGate _gate;
    private readonly FirewallRules _rules;
    private readonly object _sync = new();
    private FirewallMode _mode;
    private readonly Dictionary<string, AppRef> _allowed = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AppRef> _blocked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last store failure, cleared by the next store call that succeeds.
    /// </summary>
    private string? _storeError;

    public WindowsFirewall(ProcessResolver resolver, IFirewallStore store)
    {
        _gate = new WinDivertPacketGate(resolver);
        _rules = new FirewallRules(store);
        _gate.ConnectionRequested += r => ConnectionRequested?.Invoke(r);
    }

    public event Action<ConnectionRequest>? ConnectionRequested;
    public event Action? StatusChanged;

    /// <summary>
    /// A store failure is shown ahead of any gate error.
    /// </summary>
    public string? Error => _storeError ?? _gate.Error;

    public void ApplyMode(FirewallMode mode, IEnumerable<AppRef> allowed, IEnumerable<AppRef> blocked, bool licensed)
    {
        lock (_sync)
        {
            // Ask and Lockdown are paid features: unlicensed, the gate stays off and blocks still hold.
            _mode = licensed ? mode : FirewallMode.Off;
            _allowed.Clear();
            foreach (var a in allowed) _allowed[a.Key] = a;
            _blocked.Clear();
            foreach (var b in blocked) _blocked[b.Key] = b;
        }
        // Sync rebuilds the blocked set from this list, writes the block rules and applies the
        // gate, which is how the new mode reaches the gate.
        Sync(_blocked.Values.ToList());
    }

    public void Block(AppRef app) => Change(app, block: true, () => _rules.Block(app));
    public void Unblock(AppRef app) => Change(app, block: false, () => _rules.Unblock(app));
    public void Allow(AppRef app)
    {
        // An allowed app also loses any block, so the gate passes it.
        lock (_sync) _allowed[app.Key] = app;
        Change(app, block: false, () => _rules.Unblock(app));
    }

    /// <summary>
    /// Leaves both sets alone and only lets the gate ask about this app again.
    /// </summary>
    public void Dismiss(string appKey) => _gate.Answered(appKey);

    public void Sync(IEnumerable<AppRef> blocked)
    {
        var list = blocked.ToList();
        lock (_sync)
        {
            _blocked.Clear();
            foreach (var b in list) _blocked[b.Key] = b;
        }
        Store(() => _rules.Sync(list));
        ApplyGate();
    }

    public void RemoveAllRules() => Store(_rules.RemoveAll);
    public void OpenRemotePort(int port) => Store(() => _rules.OpenRemotePort(port));
    public void CloseRemotePort() => Store(_rules.CloseRemotePort);

    private void Change(AppRef app, bool block, Action rule)
    {
        lock (_sync)
        {
            if (block) _blocked[app.Key] = app;
            else _blocked.Remove(app.Key);
        }
        Store(rule);
        // Clears the app's asked mark, so a later packet can prompt afresh.
        _gate.Answered(app.Key);
        ApplyGate();
    }

    private void ApplyGate()
    {
        // The keys are copied inside the lock, so the gate gets a snapshot of both sets.
        lock (_sync) _gate.Apply(_mode, _allowed.Keys.ToList(), _blocked.Keys.ToList());
        StatusChanged?.Invoke();
    }

    private void Store(Action action)
    {
        // A failure is kept, not thrown, so the caller still goes on to apply the gate.
        try { action(); _storeError = null; }
        catch (Exception ex) { _storeError = "Couldn't change the Windows Firewall: " + ex.Message; }
        StatusChanged?.Invoke();
    }

    public void Dispose() => _gate.Dispose();
}
