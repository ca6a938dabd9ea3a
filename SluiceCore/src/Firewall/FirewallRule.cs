/*
 * Describes a host firewall rule; Profiles is a bit mask of Domain, Private and Public.
 */
namespace Sluice.Core.Firewall;

/// <summary>
/// One Windows Firewall rule as this program describes it.
/// </summary>
public sealed record FirewallRule(
    string Name, string Group, bool Inbound, bool Allow,
    string? Program = null,
    int? LocalTcpPort = null,
    string? RemoteAddresses = null,
    int Profiles = FirewallRule.AllProfiles)
{
    public const int Domain = 1;
    public const int Private = 2;
    public const int Public = 4;
    /// <summary>
    /// Every bit set, so it matches all three profiles.
    /// </summary>
    public const int AllProfiles = int.MaxValue;
}
