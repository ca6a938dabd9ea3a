/*
 * Turns a process ID into an app identity by opening the process with limited query rights,
 * reading its full image path, and naming it from the executable's version description or its file
 * name. Resolve is the entry point. It answers PIDs of zero or below and the kernel's PID 4
 * directly. For other PIDs it checks a per-PID cache whose entries expire after thirty seconds,
 * and only on a miss calls Lookup. Display names are cached separately per image path, compared
 * without case, and those entries have no expiry.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Sluice.Core.Traffic;

/// <summary>Maps a PID to the process that owns it, with a short cache.</summary>
public sealed class ProcessResolver
{
    /// <summary>
    /// The Win32 limited query access right, which is enough for QueryFullProcessImageName.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>How long a PID-to-process mapping stays valid.</summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Keyed by PID, stamped with when the lookup ran. A null result is stored too, so a PID that
    /// could not be opened is not retried until its entry is thirty seconds old.
    /// </summary>
    private readonly ConcurrentDictionary<int, (AppIdentity App, DateTime AtUtc)> _byPid = new();
    private readonly ConcurrentDictionary<string, string> _displayNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Process 4 is the Windows kernel; it has no image path to query.</summary>
    public static readonly AppIdentity SystemApp = new("system", null, "System");

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    public AppIdentity? Resolve(int pid)
    {
        if (pid <= 0)
        {
            return null;
        }
        if (pid == 4)
        {
            return SystemApp;
        }

        var now = DateTime.UtcNow;
        // A stale entry falls through and is overwritten below with a fresh lookup and timestamp.
        if (_byPid.TryGetValue(pid, out var cached) && now - cached.AtUtc < CacheLifetime)
        {
            return cached.App;
        }

        var resolved = Lookup(pid);
        _byPid[pid] = (resolved, now);
        return resolved;
    }

    private AppIdentity? Lookup(int pid)
    {
        var path = QueryImagePath(pid);
        if (path is null)
        {
            // Gone, or owned by a process we cannot open.
            return null;
        }

        // Only the first lookup of a path reads its version info; later PIDs of the same
        // executable reuse the stored name.
        var display = _displayNames.GetOrAdd(path, DisplayNameFor);
        return new AppIdentity(AppIdentity.KeyFor(path), path, display);
    }

    /// <summary>
    /// The many svchost.exe instances are one app, so they get the one friendly name
    /// that covers them. Everything else is named by what it is.
    /// </summary>
    internal static string DisplayNameFor(string exePath)
    {
        var fileName = Path.GetFileNameWithoutExtension(exePath);
        if (fileName.Equals("svchost", StringComparison.OrdinalIgnoreCase))
        {
            return "Service Host";
        }

        try
        {
            // Missing or unreadable: fall back rather than failing the sample.
            var description = FileVersionInfo.GetVersionInfo(exePath).FileDescription;
            // A description that trims to nothing, or is still over 40 characters after cutting,
            // yields null, and the file name is used instead.
            if (NameFromDescription(description) is { } name)
            {
                return name;
            }
        }
        catch (Exception)
        {
        }
        return fileName;
    }

    /// <summary>
    /// Shortens a file description that is really two things: "Slack - Squirrel updater"
    /// becomes "Slack". Declining an overlong one falls back to the file name rather than
    /// showing part of a sentence as an app's name.
    /// </summary>
    internal static string? NameFromDescription(string? description)
    {
        var name = description?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var separator = name.IndexOf(" - ", StringComparison.Ordinal);
        if (separator > 0)
        {
            // Only the first " - " counts: "Foo - Bar - Baz" becomes "Foo".
            name = name[..separator].TrimEnd();
        }
        return name.Length > 40 ? null : name;
    }

    /// <summary>
    /// The full image path, or null for a process that has exited or cannot be opened.
    /// </summary>
    private static string? QueryImagePath(int pid)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == nint.Zero)
        {
            // Exited (87) or not ours to inspect (5). Both are normal.
            return null;
        }

        try
        {
            // The buffer holds 1024 characters. Size goes in as that capacity and comes back as
            // the length written, which cuts the result.
            var name = new StringBuilder(1024);
            var size = name.Capacity;
            return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString(0, size) : null;
        }
        finally
        {
            // The handle is closed whether or not the query succeeded.
            CloseHandle(process);
        }
    }
}
