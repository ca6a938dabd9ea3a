/*
 * Immutable records that hold usage query results. Each splits traffic into download and upload
 * byte counts, and being records, two instances with equal fields compare equal.
 */
namespace Sluice.Core.Storage;

// ---- Read models ---------------------------------------------------------------------------

/// <summary>One app's total usage over a time range (or all time).</summary>
public sealed record AppUsageTotal(string AppKey, string? ExePath, string DisplayName,
                                   long DownBytes, long UpBytes)
{
    /// <summary>
    /// Computed on every read rather than stored, so it always matches its two parts; for example,
    /// 300 down and 200 up give 500.
    /// </summary>
    public long TotalBytes => DownBytes + UpBytes;
}

/// <summary>Usage for one hour-bucket.</summary>
public sealed record UsageHour(long Hour, long DownBytes, long UpBytes);

/// <summary>
/// Port and Protocol are carried as raw numbers, with no validation here.
/// </summary>
public sealed record ConnectionRow(string AppKey, string? AppName, string Remote,
                                   string? HostName, ushort Port, byte Protocol,
                                   long DownBytes, long UpBytes, DateTime LastSeenUtc);

public sealed record ActivityEntry(DateTime AtUtc, string Kind, string? AppKey,
                                   string? AppName, string Message);
