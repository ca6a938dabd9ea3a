/*
 * The gate's rule, apart from any packet: Configure takes the mode and the allowed and blocked app
 * keys, and Decide answers for one application. Blocked wins over allowed; an unknown application
 * is asked about in Ask mode and dropped in Lockdown. Traffic whose owner is unknown passes in Ask
 * mode, which only asks about programs, and is dropped in Lockdown.
 */
namespace Sluice.Core.Firewall;

/// <summary>What the gate does with a packet from each application.</summary>
public sealed class GateDecider
{
    private volatile State _state = new(FirewallMode.Off, new HashSet<string>(), new HashSet<string>());

    public FirewallMode Mode => _state.Mode;

    public void Configure(FirewallMode mode, IEnumerable<string> allowedKeys, IEnumerable<string> blockedKeys)
        => _state = new State(mode, allowedKeys.ToHashSet(StringComparer.OrdinalIgnoreCase),
            blockedKeys.ToHashSet(StringComparer.OrdinalIgnoreCase));

    public GateVerdict Decide(string? appKey)
    {
        var s = _state;
        if (s.Mode == FirewallMode.Off) return GateVerdict.Pass;
        if (appKey is null) return s.Mode == FirewallMode.Lockdown ? GateVerdict.Drop : GateVerdict.Pass;
        if (s.Blocked.Contains(appKey)) return GateVerdict.Drop;
        if (s.Allowed.Contains(appKey)) return GateVerdict.Pass;
        return s.Mode == FirewallMode.Ask ? GateVerdict.DropAndAsk : GateVerdict.Drop;
    }

    private sealed record State(FirewallMode Mode, HashSet<string> Allowed, HashSet<string> Blocked);
}
