/*
 * Program hashes handed to Check are queued once each and looked up one at a time by a background
 * thread against the VirusTotal files endpoint, with a 16-second pause after each. Answers,
 * including "not found", are stored in the database with the time checked. Check skips any hash
 * answered within the last seven days. A verdict of malicious from at least one engine raises an
 * alert, and failures are kept in LastError.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Sluice.Core.Alerts;
using Sluice.Core.Storage;
using Sluice.Core.Traffic;

namespace Sluice.Core.Security;

/// <summary>
/// Asks VirusTotal about a program's contents, by the file's SHA-256 hash. Nothing is uploaded.
/// </summary>
public sealed class ReputationService : IDisposable
{
    /// <summary>How long an answer is trusted.</summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromDays(7);

    /// <summary>Spaces the requests out so a busy machine stays under the per-minute limit.</summary>
    private static readonly TimeSpan Spacing = TimeSpan.FromSeconds(16);

    private readonly SluiceDatabase _db;
    private readonly AlertCenter _alerts;
    /// <summary>
    /// The key is read through a delegate at each use, so a key set or cleared in preferences takes
    /// effect without recreating the service.
    /// </summary>
    private readonly Func<string?> _apiKey;
    private readonly BlockingCollection<(AppIdentity App, string Sha256)> _queue = new();
    /// <summary>
    /// Holds the hashes currently waiting or being looked up. The byte values are unused; only the
    /// keys matter.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _queued = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly Thread _worker;

    /// <summary>The last error, for the preferences page. Cleared when a lookup succeeds.</summary>
    public string? LastError { get; private set; }

    private readonly string _lookupUrl;

    public ReputationService(SluiceDatabase db, AlertCenter alerts, Func<string?> apiKey,
        string lookupUrl = "https://www.virustotal.com/api/v3/files/")
    {
        _lookupUrl = lookupUrl;
        _db = db;
        _alerts = alerts;
        _apiKey = apiKey;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Sluice/1.0 (SelroNix)");
        _worker = new Thread(Work) { IsBackground = true, Name = "Sluice reputation" };
        _worker.Start();
    }

    /// <summary>
    /// Looks up a program by hash, unless it's already known and fresh enough.
    /// Does nothing at all without a key.
    /// </summary>
    public void Check(AppIdentity app, string sha256)
    {
        if (string.IsNullOrWhiteSpace(_apiKey())) return;
        var known = _db.Reputation(sha256);
        // A hash checked three days ago is skipped, and one checked eight days ago is queued
        // again.
        if (known is { } k && DateTime.UtcNow - k.CheckedAtUtc < CacheFor) return;
        // TryAdd fails for a hash already waiting, so one file reported many times is looked up
        // once. Calling this after Dispose makes Add throw.
        if (_queued.TryAdd(sha256, 0)) _queue.Add((app, sha256));
    }

    /// <summary>What an answer reads as, for the inspector.</summary>
    public static string? Describe((int Malicious, int Suspicious, int Total, DateTime CheckedAt)? result) => result switch
    {
        null => null,
        { Total: 0 } => "Not known to VirusTotal",
        { Malicious: > 0 } r => $"Malicious ({r.Malicious} of {r.Total} engines)",
        { Suspicious: > 0 } r => $"Suspicious ({r.Suspicious} of {r.Total} engines)",
        { } r => $"Clean (0 of {r.Total} engines)",
    };

    private void Work()
    {
        foreach (var (app, sha256) in _queue.GetConsumingEnumerable())
        {
            try { Lookup(app, sha256); }
            catch (Exception ex) { LastError = ex.Message; }
            finally { _queued.TryRemove(sha256, out _); }
            // The pause follows every item, including failures and skipped ones, which holds the
            // rate to at most 3.75 requests a minute (60 / 16).
            Thread.Sleep(Spacing);
        }
    }

    private void Lookup(AppIdentity app, string sha256)
    {
        var key = _apiKey();
        // The key may have been cleared while the hash waited in the queue.
        if (string.IsNullOrWhiteSpace(key)) return;

        using var request = new HttpRequestMessage(HttpMethod.Get, _lookupUrl + sha256);
        request.Headers.Add("x-apikey", key);
        // The send is synchronous on the worker thread. A 20-second timeout throws, and Work
        // records the message in LastError.
        using var response = _http.Send(request);

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // VirusTotal has never seen this file. Remember that, so we do not keep asking.
            _db.SaveReputation(sha256, 0, 0, 0, DateTime.UtcNow);
            return;
        }
        if (!response.IsSuccessStatusCode)
        {
            // Nothing is saved here, so the hash stays eligible for another lookup.
            LastError = $"VirusTotal answered {(int)response.StatusCode} {response.ReasonPhrase}";
            return;
        }

        using var stream = response.Content.ReadAsStream();
        using var json = JsonDocument.Parse(stream);
        var (malicious, suspicious, total) = ParseStats(json);
        _db.SaveReputation(sha256, malicious, suspicious, total, DateTime.UtcNow);
        LastError = null;

        // Suspicious verdicts alone raise no alert.
        if (malicious > 0)
            _alerts.Raise(AlertType.BadReputation, $"{app.DisplayName} is flagged as malicious",
                $"{malicious} of {total} antivirus engines on VirusTotal flag {app.ExePath}. Consider blocking it (Firewall page).",
                appKey: app.Key, evidence: sha256);
    }

    /// <summary>malicious, suspicious and the total across engines, from an API response body.</summary>
    internal static (int Malicious, int Suspicious, int Total) ParseStats(JsonDocument json)
    {
        var stats = json.RootElement.GetProperty("data").GetProperty("attributes").GetProperty("last_analysis_stats");
        int Get(string name) => stats.TryGetProperty(name, out var v) ? v.GetInt32() : 0;
        var malicious = Get("malicious");
        var suspicious = Get("suspicious");
        // Engines that failed or couldn't judge are not counted as verdicts.
        var total = malicious + suspicious + Get("undetected") + Get("harmless");
        return (malicious, suspicious, total);
    }

    public void Dispose()
    {
        // Once the remaining items are consumed, GetConsumingEnumerable ends and the worker thread
        // exits.
        _queue.CompleteAdding();
        _http.Dispose();
    }
}
