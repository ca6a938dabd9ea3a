/*
 * Matches the remote addresses of app connections against a set of IP address strings loaded from
 * a disk cache that is refreshed at most once a day. RefreshAsync downloads only when the cache
 * file is missing or too old, then re-parses the file and swaps in a whole new set. Check reads
 * one snapshot of that set and sends each hit through AlertCenter.Raise. BadHostContacted fires
 * only when Raise returns true.
 */
using System.Net;
using Sluice.Core.Alerts;
using Sluice.Core.Traffic;

namespace Sluice.Core.Security;

/// <summary>
/// Checks the connections apps make against a blocklist of known-bad IP addresses — the
/// abuse.ch feodotracker list of live botnet command-and-control servers, downloaded once a
/// day and cached to disk (no API key needed). Off until the first list arrives.
/// </summary>
public sealed class ThreatIntel
{
    const string Source = "https://feodotracker.abuse.ch/downloads/ipblocklist_recommended.txt";
    static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);

    /// <summary>Where the downloaded list is cached.</summary>
    public static string CachePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sluice",
        "threat-ips.txt");

    readonly AlertCenter _alerts;
    readonly string _source;
    /// <summary>
    /// The set is replaced whole, never changed in place, and volatile so that Check on another
    /// thread sees the latest set assigned by RefreshAsync or Load.
    /// </summary>
    volatile HashSet<string> _bad = new();

    public ThreatIntel(AlertCenter alerts, string source = Source) => (_alerts, _source) = (alerts, source);

    /// <summary>How many addresses the blocklist currently holds.</summary>
    public int Count => _bad.Count;

    /// <summary>A connection reached a known-bad address.</summary>
    public event Action<AppIdentity, string>? BadHostContacted;

    public async Task RefreshAsync()
    {
        // Example: a cache written 25 hours ago is older than MaxAge and is downloaded again,
        // while one written 3 hours ago is reused as it is.
        if (!File.Exists(CachePath) || DateTime.UtcNow - File.GetLastWriteTimeUtc(CachePath) > MaxAge)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Sluice/1.0 (Hollowbrook)");
                var raw = await http.GetStringAsync(_source);
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                await File.WriteAllTextAsync(CachePath, raw);
            }
            catch { /* keep whatever we already have */ }
        }

        // This runs even after a failed download, so an older cache still loads. With no file at
        // all, _bad keeps its current contents.
        if (File.Exists(CachePath))
        {
            var lines = await File.ReadAllLinesAsync(CachePath);
            _bad = Parse(lines);
        }
    }

    /// <summary>One address per line; '#' comments and blank lines skipped.</summary>
    internal static HashSet<string> Parse(IEnumerable<string> lines) =>
        lines.Select(l => l.Trim())
             .Where(l => l.Length > 0 && !l.StartsWith('#') && IPAddress.TryParse(l, out _))
             .ToHashSet();

    /// <summary>Replaces the downloaded list with a chosen one.</summary>
    internal void Load(IEnumerable<string> addresses) => _bad = addresses.ToHashSet();

    public void Check(IEnumerable<ConnectionDelta> connections)
    {
        // Takes a local copy so that a refresh landing mid-loop cannot change the set during this
        // pass. An empty list means no checks at all.
        var bad = _bad;
        if (bad.Count == 0) return;

        // Matching is exact string equality on Remote, so Remote must be written in the same text
        // form as the list lines.
        foreach (var c in connections.Where(c => bad.Contains(c.Remote)))
            if (_alerts.Raise(AlertType.ThreatHost,
                $"{c.App.DisplayName} contacted a known malware server",
                $"{c.Remote} port {c.Port} is on abuse.ch's botnet command-and-control list.",
                c.App.Key, c.App.Key + c.Remote, TimeSpan.FromHours(6)))
                    BadHostContacted?.Invoke(c.App, c.Remote);
    }
}
