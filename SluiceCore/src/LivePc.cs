/*
 * Implements IPcSource by forwarding each member to the subnet, network-name, process, device-scan
 * and remote-client helpers, and exposes one shared Instance.
 */
using Sluice.Core.Firewall;
using Sluice.Core.Limits;
using Sluice.Core.Network;
using Sluice.Core.Remote;
using Sluice.Core.Rules;
using Sluice.Core.Settings;
using Sluice.Core.Storage;

namespace Sluice.Core;

/// <summary>
/// The real machine — every answer is asked now, none cached.
/// </summary>
public sealed class LivePc : IPcSource
{
    public static LivePc Instance { get; } = new();

    public string MachineName => Environment.MachineName;

    /// <summary>
    /// Several subnets can share one own address, so Distinct lists each local address once.
    /// </summary>
    public IReadOnlyList<string> LocalAddresses() =>
        Sluice.Core.Network.DeviceScanner.LocalSubnets().Select(s => s.Own.ToString()).Distinct().ToList();

    public IReadOnlyList<string> NetworkNames() => ConnectedNetworks.Names();

    public HashSet<string> RunningExeNames() => RuleRunner.RunningExeNames();

    public Task<IReadOnlyList<DeviceRow>> ScanDevicesAsync() => DeviceScanner.ScanAsync();

    /// <summary>
    /// A token that can't be unprotected is sent as an empty string instead of null.
    /// </summary>
    public Task<(RemoteSummary? Summary, string? Error)> FetchRemoteAsync(RemotePc pc) =>
        RemoteClient.FetchAsync(pc.Address, pc.Port, SluiceSettings.Unprotect(pc.TokenProtected) ?? "");
}
