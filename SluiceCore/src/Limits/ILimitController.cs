/*
 * Defines the bandwidth-limit contract: the verdict for a single packet, the states priority mode
 * can report, and a controller. The controller applies per-app limits, reports upload and download
 * problems separately, and raises StatusChanged when either changes.
 */
using Sluice.Core.Settings;

namespace Sluice.Core.Limits;

/// <summary>What to do with one packet.</summary>
public enum PacketVerdict
{
    Pass,

    /// <summary>Hold the packet, release it later.</summary>
    Delay,

    /// <summary>
    /// Unlike Delay, a dropped packet is never released later.
    /// </summary>
    Drop,
}

/// <summary>What priority mode is doing right now.</summary>
public enum PriorityState
{
    /// <summary>Mode is off, or there are no apps to prioritise.</summary>
    NoApps,

    /// <summary>Priority mode is on, but it needs the line speed before it can act.</summary>
    NeedsLineSpeed,

    /// <summary>In force, but no named app is downloading right now.</summary>
    Waiting,

    /// <summary>In force, with at least one named app downloading right now.</summary>
    InForce,

    /// <summary>Priority mode is paused.</summary>
    Paused,
}

/// <summary>Applies per-app bandwidth limits and reports what's wrong with them.</summary>
public interface ILimitController : IDisposable
{
    /// <summary>Fires when any <see cref="UploadError"/> or <see cref="DownloadError"/> changes.</summary>
    event Action? StatusChanged;

    /// <summary>What's wrong with the upload half right now, or null if it's fine.</summary>
    string? UploadError { get; }

    /// <summary>What's wrong with the download half right now, or null if it's fine.</summary>
    string? DownloadError { get; }

    /// <summary>True when the packet driver is in use.</summary>
    bool UsesPacketDriver { get; }

    /// <summary>
    /// share and groups default to null, so a call that passes only the switch, the limits and the
    /// ladder supplies neither.
    /// </summary>
    void Apply(bool enabled, IEnumerable<AppLimitSetting> limits, LimitLadder ladder,
               PriorityShare? share = null, IEnumerable<AppGroup>? groups = null);
}
