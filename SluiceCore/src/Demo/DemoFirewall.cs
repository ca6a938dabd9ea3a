/*
 * Stands in for the firewall controller without changing the system. Only the calls that would
 * alter blocking raise StatusChanged, so listeners still refresh as if rules had changed.
 */
using Sluice.Core.Firewall;
using Sluice.Core.Limits;
using Sluice.Core.Rules;
using Sluice.Core.Traffic;

namespace Sluice.Core.Demo;

/// <summary>No-op firewall for demo mode — never touches Windows Filtering Platform.</summary>
public sealed class DemoFirewall : IFirewallController
{
    /// <summary>
    /// Subscriptions are thrown away, so no connection request is ever raised in demo mode.
    /// </summary>
    public event Action<ConnectionRequest>? ConnectionRequested
    {
        add { }
        remove { }
    }

    public event Action? StatusChanged;

    /// <summary>
    /// Always null, so the firewall never reports a fault.
    /// </summary>
    public string? Error => null;

    public void ApplyMode(FirewallMode mode, IEnumerable<AppRef> allowed, IEnumerable<AppRef> blocked, bool licensed) { }
    public void Block(AppRef app) => Changed();
    public void Unblock(AppRef app) => Changed();
    public void Allow(AppRef app) => Changed();
    public void Dismiss(string appKey) { }
    public void Sync(IEnumerable<AppRef> blocked) => Changed();
    public void RemoveAllRules() => Changed();
    public void OpenRemotePort(int port) { }
    public void CloseRemotePort() { }

    private void Changed() => StatusChanged?.Invoke();

    public void Dispose() { }
}
