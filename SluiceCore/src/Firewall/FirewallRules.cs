/*
 * The rule repository: every host firewall rule this program adds sits in one group, and each is
 * named after what it is for, so a block is found again by its app and the remote port by its name.
 * It reads and writes only through IFirewallStore.
 */
using Sluice.Core.Rules;

namespace Sluice.Core.Firewall;

/// <summary>The host firewall rules this program owns, kept in the "Sluice" group.</summary>
public sealed class FirewallRules(IFirewallStore store)
{
    public const string Group = "Sluice";
    public const string RemotePortRule = "Sluice remote control";

    private static string BlockName(AppRef app) => "Sluice block " + app.Key;

    /// <summary>Adds an outbound block rule for the app's program, once.</summary>
    public void Block(AppRef app)
    {
        if (app.ExePath is null || store.List(Group).Any(r => r.Name == BlockName(app))) return;
        store.Add(new FirewallRule(BlockName(app), Group, Inbound: false, Allow: false, Program: app.ExePath));
    }

    public void Unblock(AppRef app) => store.Remove(BlockName(app));

    /// <summary>Makes the block rules exactly the listed apps: missing ones are added, stale ones removed.</summary>
    public void Sync(IEnumerable<AppRef> blocked)
    {
        var wanted = blocked.ToList();
        foreach (var stale in store.List(Group).Where(r => !r.Inbound && !r.Allow && wanted.All(a => BlockName(a) != r.Name)))
            store.Remove(stale.Name);
        foreach (var app in wanted) Block(app);
    }

    public void RemoveAll()
    {
        foreach (var rule in store.List(Group)) store.Remove(rule.Name);
    }

    /// <summary>Lets the remote agent's port in from the private network profile only.</summary>
    public void OpenRemotePort(int port)
    {
        store.Remove(RemotePortRule);
        store.Add(new FirewallRule(RemotePortRule, Group, Inbound: true, Allow: true, LocalTcpPort: port,
            RemoteAddresses: "LocalSubnet", Profiles: FirewallRule.Private));
    }

    public void CloseRemotePort() => store.Remove(RemotePortRule);
}
