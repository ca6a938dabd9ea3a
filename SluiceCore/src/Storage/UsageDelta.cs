/*
 * Declares one app's download and upload change for a single hour bucket.
 */
namespace Sluice.Core.Storage;

public sealed record UsageDelta(string AppKey, long Hour, long DownBytes, long UpBytes);
