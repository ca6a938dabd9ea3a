using System.Net.NetworkInformation;
using Sluice.Core.Remote;
using Sluice.Core.Settings;
using Sluice.Core.Storage;

namespace Sluice.Core;

/// <summary>Everything about this PC and the machines around it that the views are allowed to see.</summary>
public interface IPcSource
{
    /// <summary>The name this machine is known by on the network.</summary>
    string MachineName { get; }

    /// <summary>The addresses that count as "this PC".</summary>
    IReadOnlyList<string> LocalAddresses();

    /// <summary>Every name and address this PC answers to.</summary>
    IReadOnlyList<string> NetworkNames();

    /// <summary>Executable names with a running process.</summary>
    HashSet<string> RunningExeNames();

    /// <summary>Devices seen on the local network.</summary>
    Task<IReadOnlyList<DeviceRow>> ScanDevicesAsync();

    /// <summary>Asks another PC on the network for a summary of what it is using.</summary>
    Task<(RemoteSummary? Summary, string? Error)> FetchRemoteAsync(RemotePc pc);
}
