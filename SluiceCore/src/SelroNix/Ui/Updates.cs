/*
 * Checks a web site for a newer build of the running program, downloads it and puts it in place.
 * FindDailyAsync first rules out packaged installs and policy opt-outs, then calls LookUpAsync at
 * most once per CheckEvery; LookUpAsync fetches the slug's JSON and runs it through Parse. The
 * outcome goes to a per-slug JSON state file under Folder, next to the skipped version.
 * DownloadVerifiedAsync re-checks the release with IsAcceptable, hashes it while writing a
 * .partial file, and renames that file only once the SHA-256 matches. CheckSignature compares
 * Authenticode signers, and Apply then starts an installer or calls SwapInPlace, falling back to
 * an elevated copy of the new build that HandleStartup serves.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace SelroNix.Ui;

/// <summary>
/// Asks SelroNix's site whether a newer build of this program exists, downloads it
/// against the published SHA-256 and puts it in place of the running program. Only the
/// program's slug is sent with the question.
/// </summary>
public static class Updates
{
    // ─── The site this trusts ───────────────────────────────────────
    public const string Site = "https://selronix.example";

    /// <summary>
    /// Passed to a downloaded build, elevated, to let it copy itself over the program
    /// named after it. The new build calls <see cref="HandleStartup"/> before showing
    /// anything.
    /// </summary>
    public const string ApplyArgument = "--selronix-apply-update";

    /// <summary>
    /// Minimum gap between automatic lookups in FindDailyAsync; a forced check doesn't consult it.
    /// </summary>
    static readonly System.TimeSpan CheckEvery = System.TimeSpan.FromHours(24);

    /// <summary>
    /// Action identifier handed to WinVerifyTrust in IsTrusted, used for both the verify call and
    /// the state-release call.
    /// </summary>
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>Returns 15700 (no package identity) unless this runs as a Store package.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    /// <summary>
    /// A return of 0 means the signature verified, and IsTrusted treats any other value as
    /// untrusted; the data is passed by ref so the state handle written by the verify call can be
    /// handed back on the release call.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    /// <summary>
    /// Per-user download and state location; FindDailyAsync, FirstOffer, Skip,
    /// DownloadVerifiedAsync and CleanUp fall back to it when no folder is given.
    /// </summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelroNix", "Updates");

    /// <summary>
    /// Fills a missing build or revision number with 0, so that 1.6.8 and 1.6.8.0
    /// compare as the same version.
    /// </summary>
    public static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    public static Version CurrentVersion =>
        Normalize(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));

    public static string Display(Version v) => v.Revision > 0 ? v.ToString(4) : v.ToString(3);

    /// <summary>
    /// A policy value, per machine or per user, that turns update checks off before
    /// anything is sent to the server.
    /// </summary>
    public static bool IsTurnedOff()
    {
        // Machine policy is read before user policy; either hive with a non-zero 32-bit integer
        // turns checks off, while a missing key, a value of another type or a read error leaves
        // them on.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var key = root.OpenSubKey(@"SOFTWARE\Policies\SelroNix\Updates");
                if (key?.GetValue("Disabled") is int v && v != 0) return true;
            }
            catch { }
        }
        return false;
    }

    public static bool IsStoreInstall()
    {
        try
        {
            var length = 0;
            // With a zero length and no buffer the call only reports whether a package name
            // exists; any other return counts as packaged, and a failed call counts as not
            // packaged.
            return GetCurrentPackageFullName(ref length, null) != 15700;
        }
        catch { return false; }
    }

    /// <summary>Parses one <c>{slug}</c> response, or <c>null</c> if it isn't one we
    /// trust: a name that isn't a bare file name, a version that doesn't parse, a
    /// checksum that isn't SHA-256 hex, or an address that isn't https on the site.</summary>
    public static UpdateRelease? Parse(string json, string site = Site)
    {
        try
        {
            // Malformed JSON, or a root that isn't an object, throws inside the try and ends in
            // null.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Reads a property only when it is a JSON string; a number, a JSON null or an absent
            // property gives null, which the checks below reject.
            string? S(string name) =>
                root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

            var file = S("fileName");
            var version = S("version");
            var url = S("url");
            var sha = S("sha256");
            // sizeBytes is optional: if it is absent or not an integer it becomes 0, which
            // DownloadVerifiedAsync treats as an unknown length.
            long size = root.TryGetProperty("sizeBytes", out var v) && v.TryGetInt64(out var n) ? n : 0;

            // The file name becomes a path on this computer, so it is held to being
            // nothing but a name.
            if (string.IsNullOrWhiteSpace(file) || file != Path.GetFileName(file)
                || !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;

            // The original version text is kept, and Skip and FirstOffer later compare that text
            // exactly rather than the parsed number.
            if (version is null || !Version.TryParse(version, out _)) return null;
            if (sha is null || sha.Length != 64 || !IsHex(sha)) return null;

            // Only an https address on the site's own host is downloaded from.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps
                || !u.Host.Equals(new Uri(site).Host, StringComparison.OrdinalIgnoreCase)) return null;

            // Lower-casing the checksum lets DownloadVerifiedAsync compare it directly with its
            // own lower-case hex digest.
            return new UpdateRelease(file, version, u.ToString(), size, sha.ToLowerInvariant());
        }
        catch { return null; }
    }

    /// <summary>
    /// Uri.IsHexDigit accepts 0-9, a-f and A-F; an empty string passes here, so callers check the
    /// length first.
    /// </summary>
    static bool IsHex(string s)
    {
        foreach (var c in s)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    /// <summary>Null means there is nothing newer, or the site couldn't be asked.</summary>
    public static async Task<UpdateRelease?> FindAsync(string slug, Version current,
        HttpMessageHandler? handler = null, string site = Site,
        CancellationToken cancel = default)
        => (await LookUpAsync(slug, current, handler, site, cancel).ConfigureAwait(false)).Found;

    /// <summary>
    /// Reached separates "the site answered" from "the request failed": a 404 or any success status
    /// counts as reached, and another status, a timeout or an exception does not. A success status
    /// with an unparseable body is still reached, with nothing found.
    /// </summary>
    static async Task<(bool Reached, UpdateRelease? Found)> LookUpAsync(string slug, Version current,
        HttpMessageHandler? handler, string site, CancellationToken cancel)
    {
        try
        {
            // An injected handler is left undisposed so that a test or caller can reuse it across
            // calls.
            using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            // Limits the whole request to 15 seconds; the token passed by FindDailyAsync is
            // default, so this limit is its only cut-off.
            http.Timeout = TimeSpan.FromSeconds(15);
            // The slug is escaped as a single path segment, and trailing slashes on site are
            // trimmed so the path never gets a double slash.
            using var response = await http.GetAsync(
                $"{site.TrimEnd('/')}/api/downloads/{Uri.EscapeDataString(slug)}", cancel).ConfigureAwait(false);
            // A page the site doesn't know is an answer: there is nothing to get.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return new(true, null);
            if (!response.IsSuccessStatusCode) return new(false, null);

            var release = Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false), site);
            // "Newer" is the version number, not the file names compared as text.
            return new(true, release is not null && release.ParsedVersion > Normalize(current) ? release : null);
        }
        catch { return new(false, null); }
    }

    /// <summary>When the site last answered, and whether the last ask reached it.
    /// Null: it never has.</summary>
    public static (DateTime? Checked, bool Reached) LastCheck(string slug, string? folder = null)
    {
        // A missing or unreadable state file yields a fresh State, so this reports (null, true):
        // never checked, with Reached at its default.
        var s = LoadState(folder ?? Folder, slug);
        return (s.CheckedUtc == default ? null : s.CheckedUtc, s.Reached);
    }

    /// <summary>
    /// The slug is lower-cased, so slugs that differ only in case share one state file.
    /// </summary>
    static string StatePath(string folder, string slug) => Path.Combine(folder, slug.ToLowerInvariant() + ".json");

    static State LoadState(string folder, string slug)
    {
        // A missing, unreadable or malformed file, or a file holding JSON null, gives a fresh
        // State, so a damaged file only costs one new check.
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath(folder, slug))) ?? new State(); }
        catch { return new State(); }
    }

    static void SaveState(string folder, string slug, State state)
    {
        try { Directory.CreateDirectory(folder); File.WriteAllText(StatePath(folder, slug), JsonSerializer.Serialize(state)); }
        catch { /* A check that doesn't stick is a check that runs again. */ }
    }

    /// <summary>
    /// What the program runs at start-up: asks the site at most once a day unless
    /// <paramref name="force"/> is set, and offers no version the user skipped.
    /// <paramref name="folder"/> and <paramref name="utcNow"/> are for tests only.
    /// </summary>
    public static async Task<UpdateRelease?> FindDailyAsync(string slug, Version current, bool force = false,
        HttpMessageHandler? handler = null, string site = Site, string? folder = null,
        Func<DateTime>? utcNow = null)
    {
        // Packaged installs and policy opt-outs return before any state is read or any request is
        // made.
        if (IsStoreInstall() || IsTurnedOff()) return null;

        folder ??= Folder;
        // utcNow lets tests fix the clock; it is read once, so every comparison and stored time
        // below uses the same instant.
        var now = (utcNow ?? (() => DateTime.UtcNow))();
        var state = LoadState(folder, slug);

        // A clock that jumped backwards is not a reason to stop asking for a day.
        if (force || now - state.CheckedUtc >= CheckEvery || now < state.CheckedUtc)
        {
            // Example: last checked at 08:00, now 07:59 the next day: 23h59m is under CheckEvery,
            // so the stored Found is reused without asking the site, and at 08:00 it asks again. A
            // fresh State holds DateTime.MinValue, so the first run always asks.
            var (reached, found) = await LookUpAsync(slug, current, handler, site, default).ConfigureAwait(false);
            // TriedUtc records every attempt, but CheckedUtc and Found change only when the site
            // answered. An offline start therefore keeps offering the last release found, and
            // later starts keep asking until the site is reached.
            state.TriedUtc = now;
            state.Reached = reached;
            if (reached) { state.Found = found; state.CheckedUtc = now; }
            SaveState(folder, slug, state);
        }

        // The stored release is measured against the version now running, so once an update is
        // applied the same stored release stops being offered without a new check.
        if (state.Found is not { } release || release.ParsedVersion <= Normalize(current)) return null;
        if (!force && release.Version == state.Skipped) return null;
        return release;
    }

    /// <summary><c>true</c> only the first time <paramref name="release"/> is offered
    /// for this program.</summary>
    public static bool FirstOffer(string slug, UpdateRelease release, string? folder = null)
    {
        folder ??= Folder;
        // One note per slug holds only the last version offered, so offering A, then B, then A
        // again counts A as a first offer again.
        var note = Path.Combine(folder, slug.ToLowerInvariant() + ".offered");
        try
        {
            // Trim ignores a trailing newline or spaces in the note; any read or write failure
            // falls to the catch and reports a first offer.
            if (File.Exists(note) && File.ReadAllText(note).Trim() == release.Version) return false;
            Directory.CreateDirectory(folder);
            File.WriteAllText(note, release.Version);
        }
        catch { /* No record simply offers again next start. */ }
        return true;
    }

    /// <summary>Remembered so an offered update isn't offered at every start; the next
    /// release is a different version and gets offered afresh. An explicit check
    /// ignores this.</summary>
    public static void Skip(string slug, UpdateRelease release, string? folder = null)
    {
        folder ??= Folder;
        // Loads and rewrites the whole state so the CheckedUtc and Found stored by FindDailyAsync
        // survive; only one skipped version is remembered, and a new skip replaces it.
        var state = LoadState(folder, slug);
        state.Skipped = release.Version;
        SaveState(folder, slug, state);
    }

    /// <summary>Downloads and verifies <paramref name="release"/> and returns its path.</summary>
    public static async Task<string> DownloadAsync(
        UpdateRelease release,
        IProgress<int>? percent = null,
        HttpMessageHandler? handler = null,
        string? folder = null,
        CancellationToken cancel = default)
    {
        // Disposes the VerifiedDownload before returning, so only the path outlives this call.
        using var download = await DownloadVerifiedAsync(release, percent, handler, folder, cancel).ConfigureAwait(false);
        return download.Path;
    }

    /// <summary>
    /// Fetches <paramref name="release"/> into <paramref name="folder"/> (by default
    /// <see cref="Folder"/>) and returns it opened and checked against its SHA-256. A
    /// copy already there is reused if it checks out.
    /// </summary>
    public static async Task<VerifiedDownload> DownloadVerifiedAsync(
        UpdateRelease release,
        IProgress<int>? percent = null,
        HttpMessageHandler? handler = null,
        string? folder = null,
        CancellationToken cancel = default)
    {
        // Checked again here, not only by whoever offered this release.
        if (!IsAcceptable(release)) throw new InvalidDataException(
            "The update SelroNix described isn't a valid download, so it wasn't installed.");

        // The default is the per-user folder; a caller may pass AdminOnlyFolder's path instead.
        folder ??= Folder;
        Directory.CreateDirectory(folder);

        // IsAcceptable has already held FileName to a bare name, so this path stays inside folder.
        var target = Path.Combine(folder, release.FileName);

        // Usable only if it checks out. Otherwise this file is stale — clean it up
        // and fetch again rather than installing from it.
        if (File.Exists(target))
        {
            // A matching copy from an earlier run is handed back at once with progress at 100, so
            // a retried update doesn't download again.
            var opened = await VerifiedDownload.OpenAsync(target, release.Sha256, cancel).ConfigureAwait(false);
            if (opened is not null) { percent?.Report(100); return opened; }
            TryDelete(target);
        }

        // Written under a temporary name, so an unfinished file never has the real one.
        var partial = target + ".partial";
        // A leftover .partial from an interrupted run is removed first because the FileStream
        // below uses CreateNew, which throws if the file exists.
        TryDelete(partial);

        using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // Infinite so a long download isn't cut off by HttpClient's default limit; only the token
        // stops it.
        http.Timeout = Timeout.InfiniteTimeSpan;

        // ResponseHeadersRead lets the body be read as a stream instead of buffering the whole
        // file in memory first.
        using (var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            // Progress uses Content-Length, falling back to the release's sizeBytes; if both are
            // missing or zero, no progress is reported.
            var total = response.Content.Headers.ContentLength ?? release.SizeBytes;

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
            await using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                long done = 0;
                var lastReported = -1;

                int read;
                while ((read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
                {
                    // Hashing the bytes as they are written avoids reading the file back to get
                    // its checksum.
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    done += read;

                    if (total > 0)
                    {
                        // Example: 3,000,000 of 12,000,000 bytes gives 25; Min caps the value at
                        // 100 if more bytes arrive than total said, and a report goes out only
                        // when the whole percent changes.
                        var p = (int)Math.Min(100, done * 100 / total);
                        if (p != lastReported) { percent?.Report(p); lastReported = p; }
                    }
                }
            }

            // Both streams are closed by this point, so a mismatching .partial can be deleted.
            if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != release.Sha256)
            {
                TryDelete(partial);
                throw new InvalidDataException(
                    "The download doesn't match the checksum SelroNix published, so it wasn't installed. Try again later.");
            }
        }

        // Renaming only after the digest matches means target never holds an unchecked download;
        // overwrite covers a stale copy that TryDelete failed to remove.
        File.Move(partial, target, overwrite: true);
        // The renamed file is checked once more through OpenAsync, which also produces the object
        // returned to the caller.
        var verified = await VerifiedDownload.OpenAsync(target, release.Sha256, cancel).ConfigureAwait(false);
        if (verified is not null)
            return verified;

        TryDelete(target);
        throw new InvalidDataException(
            "The download changed after it was checked, so it wasn't installed. Try again later.");
    }

    /// <summary>
    /// Whether a release is one this will download and run: a bare <c>.exe</c> file
    /// name, a SHA-256 checksum, a version that parses and an https address on
    /// <paramref name="site"/>'s host. Any doubt is <c>false</c>.
    /// </summary>
    public static bool IsAcceptable(UpdateRelease release, string site = Site)
    {
        // Repeats Parse's rules for a release that may come from the saved state file rather than
        // straight from the site; for example "..\x.exe" or "sub/x.exe" differs from its
        // GetFileName and is refused.
        if (string.IsNullOrWhiteSpace(release.FileName) ||
            release.FileName != Path.GetFileName(release.FileName) ||
            !release.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return false;

        // An installer that can't be checked is not installed.
        if (release.Sha256 is null || release.Sha256.Length != 64 || !IsHex(release.Sha256)) return false;
        if (release.Version is null || !Version.TryParse(release.Version, out _)) return false;

        // Host excludes the port, so only the host name must match site's; the scheme itself must
        // be https.
        return Uri.TryCreate(release.Url, UriKind.Absolute, out var u)
               && u.Scheme == Uri.UriSchemeHttps
               && u.Host.Equals(new Uri(site).Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether this process is elevated.</summary>
    public static bool IsElevated => Environment.IsPrivilegedProcess;

    /// <summary>
    /// Where a machine-wide install's downloads live, separate from <see cref="Folder"/>,
    /// which stays the current-user location.
    /// </summary>
    public static string AdminFolderPath(string appCode) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelroNix", "Updates", appCode);

    /// <summary>
    /// Creates <see cref="AdminFolderPath"/> owned by Administrators, writable only by
    /// Administrators and SYSTEM and readable by users. A link, a file or a folder
    /// owned by anyone else in its place is replaced.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string AdminOnlyFolder(string appCode)
    {
        // path sits three levels below CommonApplicationData: root is the first level, parent the
        // second and path the app's own folder, and only root and parent are created before the
        // link check.
        var path = AdminFolderPath(appCode);
        var parent = Path.GetDirectoryName(path)!;
        var root = Path.GetDirectoryName(parent)!;
        Directory.CreateDirectory(parent);
        // The folders above the app's own must be real folders, not links.
        foreach (var folder in new[] { root, parent })
        {
            // GetAttributes reports a link's own attributes, so a junction or symlink in either
            // place is caught before anything is created beneath it.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The update folder isn't a normal folder, so the update wasn't downloaded.");
        }

        // Only a missing path or parent counts as absent; any other failure to read attributes
        // propagates.
        FileAttributes? existing = null;
        try { existing = File.GetAttributes(path); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }

        // Whatever already sits at path is kept only if it is a real directory owned by
        // Administrators or SYSTEM; anything else is removed first.
        if (existing is { } attributes)
        {
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                // Removing the link itself, not following it to its target.
                Directory.Delete(path);
            }
            else if ((attributes & FileAttributes.Directory) == 0)
            {
                // Removes a plain file sitting at the folder's path so the directory can be
                // created.
                File.Delete(path);
            }
            else if (!IsAdminOwned(new(path)))
                Directory.Delete(path, recursive: true);
        }

        // Returns the existing folder when one was kept, and SetAccessControl then applies
        // AdminOnlySecurity to it, whether new or kept.
        var info = Directory.CreateDirectory(path);
        info.SetAccessControl(AdminOnlySecurity());
        // Refresh re-reads the attributes after the change, so the check below sees the folder as
        // it is now rather than as cached by CreateDirectory.
        info.Refresh();
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || !IsAdminOwned(info))
            throw new IOException("The update folder couldn't be locked to administrators, so the update wasn't downloaded.");

        return path;
    }

    /// <summary>
    /// Reads the owner as a SecurityIdentifier; SYSTEM ownership is accepted as well as
    /// Administrators, and an owner that can't be read this way gives false.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static bool IsAdminOwned(DirectoryInfo info)
        => info.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner
           && (owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
               || owner.IsWellKnown(WellKnownSidType.LocalSystemSid));

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static DirectorySecurity AdminOnlySecurity()
    {
        var security = new DirectorySecurity();
        void Allow(WellKnownSidType sid, FileSystemRights rights)
            => security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));

        // No parent ACL is inherited into this folder.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Administrators own the folder.
        var owner = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        security.SetOwner(owner);
        // With ContainerInherit and ObjectInherit, SYSTEM's and Administrators' full control
        // carries to every file and subfolder created inside.
        Allow(WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl);
        Allow(WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl);

        // Users may read and run what's here, so a non-elevated process can read a download but
        // cannot write or replace one.
        Allow(WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute);

        return security;
    }

    /// <summary>SHA-256 of a file as lower-case hex, the form SelroNix's
    /// <c>sha256</c> value is written in.</summary>
    public static async Task<string> Sha256Async(string path, CancellationToken cancel = default)
    {
        // FileShare.Read lets other readers open the file meanwhile but keeps writers out.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        var bytes = await SHA256.HashDataAsync(stream, cancel).ConfigureAwait(false);
        // The 32-byte digest becomes 64 hex characters, the length Parse and IsAcceptable require.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// If the running program is signed, the download must carry a trusted signature
    /// by the same signer. An unsigned running program checks nothing here.
    /// </summary>
    public static void CheckSignature(string downloaded, string currentExe)
    {
        // Signers are compared by certificate Subject text, and SignerOf already requires trust,
        // so an untrusted running program also yields null and returns early.
        var signer = SignerOf(currentExe);
        if (signer is null) return;

        // A download that fails trust, or whose Subject text differs, is refused; a null signer
        // from the download never equals the non-null one here.
        if (!IsTrusted(downloaded) || SignerOf(downloaded) != signer)
            throw new InvalidDataException("The download isn't signed by SelroNix, so it wasn't installed.");
    }

    static string? SignerOf(string path)
    {
        try
        {
            // Any failure to verify or to read the signing certificate gives null rather than an
            // exception.
            if (!IsTrusted(path)) return null;
            return X509Certificate.CreateFromSignedFile(path).Subject;
        }
        catch { return null; }
    }

    /// <summary>
    /// Runs an installer release silently, or copies a plain program over
    /// <paramref name="currentExe"/>. Where Windows refuses the copy, the new build is
    /// started elevated with <see cref="ApplyArgument"/> to do it.
    /// </summary>
    public static UpdateApplied Apply(UpdateRelease release, string downloaded, string currentExe)
    {
        // The installer is started and not waited for, and its switches are passed as given;
        // UseShellExecute lets Windows raise any elevation prompt the installer asks for.
        if (release.IsInstaller)
        {
            Process.Start(new ProcessStartInfo(downloaded, "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS") { UseShellExecute = true });
            return UpdateApplied.InstallerStarted;
        }

        try
        {
            // The direct swap is tried first; only access-denied leads to elevation, and any other
            // exception from SwapInPlace reaches the caller.
            SwapInPlace(downloaded, currentExe);
        }
        catch (UnauthorizedAccessException)
        {
            // The target is quoted so a path with spaces stays one argument, matching
            // HandleStartup's check for exactly two arguments.
            var start = new ProcessStartInfo(downloaded, ApplyArgument + " \"" + currentExe + "\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // A declined elevation prompt surfaces as an exception from Start and reaches the
            // caller.
            using var process = Process.Start(start) ?? throw new InvalidOperationException("The update couldn't start.");
            // Waits so that HandleStartup's exit code decides the outcome: 0 returns Swapped, and
            // anything else throws.
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("Windows didn't let the update replace the program file.");
        }
        return UpdateApplied.Swapped;
    }

    /// <summary>Moves <paramref name="target"/> aside to <c>.old</c> and copies
    /// <paramref name="newFile"/> in its place, putting the old file back if the copy fails.</summary>
    public static void SwapInPlace(string newFile, string target)
    {
        // Windows allows renaming an executable that is running, so the current program is moved
        // aside rather than overwritten; CleanUp removes the .old at a later start.
        var old = target + ".old";
        // Removes an earlier .old first, since File.Move here won't overwrite.
        if (File.Exists(old)) File.Delete(old);

        File.Move(target, old);
        try
        {
            // If the copy fails, any partly written target is deleted first, because moving the
            // old file back would fail while target exists.
            File.Copy(newFile, target, overwrite: false);
        }
        catch
        {
            TryDelete(target);
            File.Move(old, target);
            throw;
        }
    }

    /// <summary>
    /// Starts the new process and returns at once; closing the current instance is left to the
    /// caller.
    /// </summary>
    public static void Restart(string exe)
        => Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });

    /// <summary>
    /// Called first thing at start-up. With <see cref="ApplyArgument"/> and a target this
    /// copies the running build over the target and returns the exit code to leave with
    /// (0 done, 1 failed, 2 refused); otherwise it cleans up and returns <c>null</c>.
    /// </summary>
    public static int? HandleStartup(string[] args)
    {
        // Exactly two arguments are required; any other shape, even one containing ApplyArgument,
        // takes the normal start-up path and runs CleanUp.
        if (args.Length == 2 && args[0] == ApplyArgument)
        {
            try
            {
                // A relative target resolves against the current directory; a target that isn't an
                // existing .exe, or an unknown own path, returns 2 without touching anything.
                var target = Path.GetFullPath(args[1]);
                var self = Environment.ProcessPath;
                if (self is null || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
                    return 2;

                // Runs in the elevated copy started by Apply, copying this process's own file,
                // which is the downloaded build, over the target.
                SwapInPlace(self, target);
                return 0;
            }
            catch { return 1; }
        }

        // Here CleanUp covers only the per-user folder, since no admin folder is passed.
        CleanUp();
        return null;
    }

    /// <summary>Deletes the program's <c>.old</c> copy, unfinished downloads older than a
    /// day and downloaded programs older than a week.</summary>
    public static void CleanUp(string? adminFolder = null)
    {
        // Deletes the .old left by SwapInPlace; if the previous process still holds it, the delete
        // fails quietly and is retried at the next start.
        var exe = Environment.ProcessPath;
        if (exe is not null) TryDelete(exe + ".old");

        foreach (var folder in adminFolder is null ? new[] { Folder } : new[] { Folder, adminFolder })
        {
            try
            {
                if (!Directory.Exists(folder)) continue;

                foreach (var file in Directory.EnumerateFiles(folder))
                {
                    // Age is measured from last write, so a reused download ages from when it was
                    // written. Example: a .partial written 30 hours ago is deleted and an .exe
                    // written 5 days ago stays; state and .offered files are never deleted.
                    var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(file);
                    if ((file.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) && age > TimeSpan.FromDays(1))
                        || (file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && age > TimeSpan.FromDays(7)))
                        TryDelete(file);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Errors are swallowed, so a file that stays locked is simply left for a later run.
    /// </summary>
    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>Whether Windows trusts the file's Authenticode signature.</summary>
    public static bool IsTrusted(string path)
    {
        // The file-info struct is copied into unmanaged memory because the trust data holds only a
        // pointer to it.
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
        };
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // DestroyStructure in the finally block frees the path string marshalled here before
            // the block itself is freed.
            Marshal.StructureToPtr(fileInfo, filePointer, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,          // no UI
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,       // a file
                pFile = filePointer,
                dwStateAction = 1,       // verify
                dwProvFlags = 16,
            };
            // Only this verification result decides trust; the release call below is made whatever
            // it returned.
            var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);

            data.dwStateAction = 2;      // release the state
            WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);

            return result == 0;
        }
        catch (Win32Exception) { return false; }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    /// <summary>
    /// Serialized as-is to the per-slug JSON file; a property missing from the file keeps these
    /// defaults, so a file without Reached reads as reached.
    /// </summary>
    sealed class State
    {
        public DateTime CheckedUtc { get; set; }
        public DateTime TriedUtc { get; set; }
        public UpdateRelease? Found { get; set; }
        public string? Skipped { get; set; }
        public bool Reached { get; set; } = true;
    }

    /// <summary>
    /// Field order mirrors the native structure through the default sequential layout of a C#
    /// struct, and cbStruct tells the API how large a structure it was given.
    /// </summary>
    struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>
    /// The Unicode charset marshals the path as a wide-string pointer, as the API expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }
}
