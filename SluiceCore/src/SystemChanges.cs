/*
 * Reached through RemoveArgument, RemoveAll clears upload-limit policies first, then the firewall
 * rules, then the remote port.
 */
using Sluice.Core.Firewall;
using Sluice.Core.Os;
using Sluice.Core.Limits;

namespace Sluice.Core;

/// <summary>
/// Removes what Sluice changed on this PC: its upload limits and its firewall rules,
/// including the remote port.
/// </summary>
public static class SystemChanges
{
    /// <summary>The command-line switch that asks for <see cref="RemoveAll"/>.</summary>
    public const string RemoveArgument = "--remove-system-changes";

    public static void RemoveAll()
    {
        // A failure removing limits is swallowed so that firewall cleanup still runs; firewall
        // errors propagate.
        try { QosUploadLimiter.RemoveAll(new WmiQosPolicyStore()); }
        catch (Exception) { /* Never a reason to fail an exit over this. */ }

        var rules = new FirewallRules(new WindowsFirewallStore());
        rules.RemoveAll();
        rules.CloseRemotePort();
    }
}
