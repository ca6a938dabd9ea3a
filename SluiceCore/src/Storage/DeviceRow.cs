namespace Sluice.Core.Storage;

/// <summary>A device seen on the local network.</summary>
public sealed record DeviceRow(
    string Mac,
    string? Ip,
    string? Name,
    string? Vendor,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc);
