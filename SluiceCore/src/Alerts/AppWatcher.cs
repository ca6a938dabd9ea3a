/*
 * Watches each executable that shows up in the traffic samples. Check runs on the caller's thread:
 * it drops apps already handled in this session, asks the database which of the rest were never
 * recorded, and queues them. One background thread drains the queue through Inspect. Inspect
 * raises a new-app alert when allowed, then compares the file's size and second-truncated write
 * time with its stored fingerprint. Only when those differ is the file hashed and its signer read;
 * the new fingerprint is saved, a changed hash raises an app-changed alert, and Fingerprinted
 * reports the result.
 */
using System.Collections.Concurrent;
using Sluice.Core.Storage;
using Sluice.Core.Traffic;

namespace Sluice.Core.Alerts;

/// <summary>
/// Two jobs, on one background thread:
///
///   NEW APP    - an executable using the network that Sluice has never seen
///                before. Malware that isn't running as itself (injection, a
///                renamed tool, a signed binary abused for something) is the
///                classic way through a firewall, so a fresh exe on the wire
///                is always worth a look.
///
///   APP CHANGED - the same exe, but different bytes or a different publisher.
///                An update is normal; an update nobody asked for is not.
///
/// Hashing a 400 MB installer takes a while, so each file is hashed once and
/// the result is remembered - keyed on size + last-write time, which is what a
/// file system tells us for free.
/// </summary>
public sealed class AppWatcher : IDisposable
{
    /// <summary>
    /// 1 GiB, or 1,073,741,824 bytes. Larger files are never hashed, so they get no fingerprint and
    /// can never raise an app-changed alert.
    /// </summary>
    private const long MaxHashBytes = 1024L * 1024 * 1024;

    private readonly SluiceDatabase _db;
    private readonly AlertCenter _alerts;
    /// <summary>
    /// Holds the app keys already queued in this run, compared case-insensitively. Only Check reads
    /// or writes it.
    /// </summary>
    private readonly HashSet<string> _seenThisSession = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An unbounded queue between Check and the worker thread. The flag records whether the app was
    /// missing from the database when it was queued.
    /// </summary>
    private readonly BlockingCollection<(AppIdentity App, bool New)> _queue = new();
    private readonly Thread _worker;

    /// <summary>
    /// Set once at construction: true when the database held no apps at all. It stays true for this
    /// instance's whole life, so no new-app alerts are raised in that session.
    /// </summary>
    private readonly bool _baselineRun;

    public AppWatcher(SluiceDatabase db, AlertCenter alerts)
    {
        _db = db;
        _alerts = alerts;
        _baselineRun = db.AppCount() == 0;

        // A background thread, so it doesn't keep the process alive on exit. It blocks on the
        // queue until Dispose completes it.
        _worker = new Thread(Work) { IsBackground = true, Name = "Sluice app watcher" };
        _worker.Start();
    }

    /// <summary>A path just got a fingerprint, so it can be shown in a list.</summary>
    public event Action<AppIdentity, FileFingerprint>? Fingerprinted;

    /// <summary>
    /// Called every sample with whatever is talking right now. Only goes
    /// further the first time an app appears in this run.
    /// </summary>
    public void Check(IEnumerable<AppIdentity> apps)
    {
        // Add returns false for a key already in the set, so the filter keeps only first
        // sightings, even for a key repeated within one call. ToList makes that side effect run
        // exactly once.
        var fresh = apps.Where(a => _seenThisSession.Add(a.Key)).ToList();
        if (fresh.Count == 0)
        {
            return;
        }

        // Which of these apps has never been recorded before? Remembering the
        // apps we know means Sluice can tell you what's new. Knowing the app
        // isn't enough, though - the file behind it may have been swapped
        // since (an update, or a replacement), so that's checked even for
        // apps we already know.
        var unknownApps = _db.UnknownApps(fresh.Select(a => a.Key).ToList()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var app in fresh)
        {
            // Only the database lookup happens on the caller's thread; the slow file work is left
            // to the worker.
            _queue.Add((app, unknownApps.Contains(app.Key)));
        }
    }

    private void Work()
    {
        foreach (var (app, isNew) in _queue.GetConsumingEnumerable())
        {
            try
            {
                // An exception for one app is swallowed so the worker keeps draining the queue.
                // That app then gets no alert or fingerprint this session, because Check won't
                // queue it again.
                Inspect(app, isNew);
            }
            catch (Exception)
            {
            }
        }
    }

    private void Inspect(AppIdentity app, bool isNew)
    {
        // A true first run collects names without alerting; every later run
        // alerts about first sightings. The baseline check keys on whether
        // ANY app was recorded before this session, not this app.
        if (isNew && !_baselineRun)
        {
            _alerts.Raise(
                AlertType.NewApp,
                $"{app.DisplayName} used the network for the first time",
                app.ExePath ?? "Windows (System)",
                appKey: app.Key,
                evidence: app.Key);
        }

        // Apps with no path, or whose file has gone, stop here, after any new-app alert.
        if (app.ExePath is null || !File.Exists(app.ExePath))
        {
            return;
        }

        var info = new FileInfo(app.ExePath);
        var last = _db.Fingerprint(app.ExePath);

        // A cheap metadata match: the same length and the same write time to the second reuse the
        // stored fingerprint without reading the file.
        if (last is not null && last.Size == info.Length && last.WriteTimeUtc == Truncate(info.LastWriteTimeUtc))
        {
            Fingerprinted?.Invoke(app, last);
            return;
        }

        // Too large to hash: nothing is saved and Fingerprinted is not raised.
        if (info.Length > MaxHashBytes)
        {
            return;
        }

        var sha256 = Hash(app.ExePath);
        var signer = Signer(app.ExePath);
        var current = new FileFingerprint(app.ExePath, sha256, info.Length, Truncate(info.LastWriteTimeUtc), signer);

        // Saved before any alert. A file whose write time moved but whose bytes hash the same is
        // also re-saved here, which updates its stored metadata without an alert.
        _db.SaveFingerprint(current);

        // A first fingerprint (no earlier record) is stored silently; only a different hash
        // against a stored one counts as a change.
        if (last is not null && last.Sha256 != sha256)
        {
            // There are three wordings: same signer and both unsigned, same named signer, or
            // different signers, where null is shown as "unsigned".
            var detail = current.Signer == last.Signer
                ? current.Signer is null
                    ? "Neither version is signed."
                    : $"Same publisher: {current.Signer}."
                : $"Publisher changed from {last.Signer ?? "unsigned"} to {current.Signer ?? "unsigned"}.";

            _alerts.Raise(
                AlertType.AppChanged,
                $"{app.DisplayName} changed",
                $"{app.ExePath} is a different file than last time (an update, or a replacement). {detail}",
                appKey: app.Key,
                evidence: sha256);
        }

        Fingerprinted?.Invoke(app, current);
    }

    /// <summary>
    /// Drops sub-second precision so a value read from the file system equals the stored one; a
    /// write time of 12:00:05.730 becomes 12:00:05.
    /// </summary>
    private static DateTime Truncate(DateTime utc)
    {
        // SQLite round-trips to the second, so compare like with like.
        var secs = new DateTimeOffset(utc).ToUnixTimeSeconds();
        return DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime;
    }

    private static string Hash(string path)
    {
        // The file is shared for read, write and delete, so the open succeeds while the exe is
        // running or held by another process. The result is 64 lowercase hex characters.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Who signed the file, read from its Authenticode signature. Null means
    /// unsigned.
    /// </summary>
    private static string? Signer(string path)
    {
        try
        {
            // Throws when the file has no Authenticode certificate or can't be read; the catch
            // turns that into null.
            using var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
            var subject = new System.Security.Cryptography.X509Certificates.X500DistinguishedName(cert.Subject).Format(false);

            // The subject is formatted on one line with ", " between parts. The CN value is
            // returned without its "CN=" prefix and surrounding quotes, so "CN=Example Publisher,
            // O=Example Publisher" gives "Example Publisher". With no CN part, the whole subject
            // is returned.
            var cn = subject.Split(", ").FirstOrDefault(p => p.StartsWith("CN="));
            return cn?[3..].Trim('"') ?? subject;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // CompleteAdding lets the worker finish what is queued and leave its loop. The join gives
        // up after 3 seconds without stopping the thread.
        _queue.CompleteAdding();
        _worker.Join(TimeSpan.FromSeconds(3));
    }
}
