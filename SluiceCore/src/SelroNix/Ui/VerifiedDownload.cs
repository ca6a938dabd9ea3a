/*
 * Checks a downloaded file against an expected SHA-256 hash while holding it open. On a match,
 * OpenAsync hands the open stream to a VerifiedDownload, and the file stays locked against writers
 * until that object is disposed. An unopenable file or a mismatch gives null, and any other error
 * closes the stream and propagates.
 */
using System.Security.Cryptography;

namespace SelroNix.Ui;

/// <summary>
/// A downloaded file whose SHA-256 matched, held open with read-only sharing so that
/// nothing can rewrite it between the checksum read and the consumer's own read.
/// </summary>
public sealed class VerifiedDownload : IDisposable
{
    /// <summary>
    /// This stream exists only as the lock. Its position is at the end after hashing, so consumers
    /// read the file through Path.
    /// </summary>
    readonly FileStream _lock;

    public string Path { get; }

    VerifiedDownload(string path, FileStream locked)
    {
        Path = path;
        _lock = locked;
    }

    /// <summary>
    /// Opens with FileShare.Read and hashes within that window: nothing may rewrite the
    /// file between the checksum read and the consumer's own read. null when the file
    /// can't be opened or the bytes don't match.
    /// </summary>
    public static async Task<VerifiedDownload?> OpenAsync(string path, string sha256, CancellationToken cancel = default)
    {
        FileStream stream;
        // File missing, in use or access denied: a miss.
        try
        {
            // FileShare.Read lets other readers in but refuses writers while the stream stays
            // open.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        try
        {
            // The lower-cased hex is compared ignoring case, so an expected hash in either case
            // matches.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancel).ConfigureAwait(false)).ToLowerInvariant();
            if (string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                return new VerifiedDownload(path, stream);
        }
        catch { stream.Dispose(); throw; }
        // A mismatch releases the file immediately.
        stream.Dispose();
        return null;
    }

    public void Dispose() => _lock.Dispose();
}
