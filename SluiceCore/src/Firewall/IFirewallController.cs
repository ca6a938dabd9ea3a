/*
 * Defines the firewall contracts: the mode a user picks, the verdict for one outbound attempt, a
 * controller and a small rule store. The controller applies modes, per-app block and allow changes
 * and remote-port changes, and reports errors and connection attempts through events. The rule
 * repository reads and writes rules only through the store, so it can be tested against a fake.
 */
using Sluice.Core.Rules;

namespace Sluice.Core.Firewall;

/// <summary>
/// What "allow unknown apps" means, picked in Settings > Firewall. Lockdown
/// keeps anything that wasn't deliberately let through off the network. Ask
/// is the gentler version - a new app makes a window appear and asks.
/// </summary>
public enum FirewallMode
{
    /// <summary>
    /// Off, Ask and Lockdown take the values 0, 1 and 2 in declaration order.
    /// </summary>
    Off,

    Ask,

    Lockdown
}

/// <summary>What the gate should do with one outbound connection attempt.</summary>
public enum GateVerdict
{
    /// <summary>Let it through silently.</summary>
    Pass,

    /// <summary>Silently block, no window - this app is in the blocked list.</summary>
    Drop,

    /// <summary>
    /// Unknown app, and Ask mode is on: block AND show the connected window
    /// with Allow/Block buttons.
    /// </summary>
    DropAndAsk,
}

/// <summary>
/// Controls the live firewall: the mode, which apps are blocked, and the
/// remote-control port. Stored-rule management goes through IFirewallStore
/// instead.
/// </summary>
public interface IFirewallController : IDisposable
{
    /// <summary>Fires for every outbound connection attempt the gate sees.</summary>
    event Action<ConnectionRequest>? ConnectionRequested;

    /// <summary>Fires when what the firewall reports about itself changes.</summary>
    event Action? StatusChanged;

    /// <summary>What's wrong right now, or null if everything's fine.</summary>
    string? Error { get; }

    /// <summary>Settings > Firewall's mode picker calls this.</summary>
    void ApplyMode(FirewallMode mode, IEnumerable<AppRef> allowed, IEnumerable<AppRef> blocked, bool licensed);

    /// <summary>Silently stop this app reaching the internet - the connected window's "Block".</summary>
    void Block(AppRef app);

    /// <summary>Let this app through again.</summary>
    void Unblock(AppRef app);

    /// <summary>Allow this app.</summary>
    void Allow(AppRef app);

    /// <summary>Close the connected window for this app without touching the gate.</summary>
    void Dismiss(string appKey);

    /// <summary>Re-asserts the block state of every listed app.</summary>
    void Sync(IEnumerable<AppRef> blocked);

    /// <summary>Remove every firewall rule this program has added.</summary>
    void RemoveAllRules();

    /// <summary>
    /// Opens a port for inbound connections - used by remote control.
    /// <see cref="CloseRemotePort"/> takes it back down again.
    /// </summary>
    void OpenRemotePort(int port);
    void CloseRemotePort();
}

/// <summary>
/// The only store the rule repository depends on - lets that logic be tested
/// without elevation by swapping this for a fake in one place.
/// </summary>
public interface IFirewallStore
{
    /// <summary>
    /// Rules are listed one group at a time, by group name.
    /// </summary>
    IReadOnlyList<FirewallRule> List(string group);
    void Add(FirewallRule rule);
    /// <summary>
    /// Removal takes only the rule's name, while Add takes the whole rule.
    /// </summary>
    void Remove(string name);
}
