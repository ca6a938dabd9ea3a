/*
 * Serves a read-only JSON snapshot of this machine's state to callers on the local network, using
 * an HttpListener on its own background thread. The constructor starts both the listener and the
 * thread, so serving begins as soon as the object exists. Serve takes one request at a time and
 * passes it to Handle. Handle checks the caller's address, then any lockout, then the bearer
 * token, then the method and path, before it serializes whatever the summary callback returns.
 * Wrong tokens are counted per remote address in a concurrent dictionary. Dispose clears the
 * running flag and stops the listener, which makes the waiting GetContext call throw so the loop
 * can end.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sluice.Core.Remote;

/// <summary>One busy app in the summary.</summary>
public sealed record RemoteApp(string Name, double DownBytesPerSecond, double UpBytesPerSecond);

/// <summary>One recent alert in the summary.</summary>
public sealed record RemoteAlert(string Title, string Type, DateTime AtUtc);

/// <summary>
/// One machine's live state, as relatives see it. This is the ONLY shape
/// that ever crosses the wire: plain descriptions and counters.
/// </summary>
public sealed record RemoteSummary(string Machine, string Version, DateTime AtUtc,
    double DownBytesPerSecond, double UpBytesPerSecond, bool Licensed, bool LimitsEnabled,
    string FirewallMode, int UnreadAlerts, IReadOnlyList<RemoteApp> TopApps, IReadOnlyList<RemoteAlert> RecentAlerts);

/// <summary>
/// Answers one GET on the local network: the summary, behind a token, with
/// the errors a stranger's probing deserves counted and refused.
/// </summary>
public sealed class RemoteAgent : IDisposable
{
    public const int DefaultPort = 47110;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly byte[] _token;
    private readonly Func<RemoteSummary> _summary;
    private readonly Thread _thread;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Each entry keys on the caller's address and holds the failures in the current one-minute
    /// window, when that window began, and the time until which the address is refused;
    /// DateTime.MinValue means the address is not blocked.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Count, DateTime Window, DateTime Blocked)> _failures = new();
    private volatile bool _running = true;

    public RemoteAgent(int port, string token, Func<RemoteSummary> summary, string host = "+")
    {
        _token = Encoding.UTF8.GetBytes(token);
        _summary = summary;
        // With the default host "+", the listener accepts this port on every interface, but only
        // for paths under /sluice/.
        _listener.Prefixes.Add($"http://{host}:{port}/sluice/");
        _listener.Start();
        _thread = new Thread(Serve) { IsBackground = true, Name = "Sluice remote agent" };
        _thread.Start();
    }

    /// <summary>
    /// Twenty-four random bytes always encode to exactly 32 Base64 characters.
    /// </summary>
    public static string NewToken()
    {
        // Safe in paths and in the app link: no +, / or padding.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
    }

    private void Serve()
    {
        while (_running)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (Exception) { if (!_running) break; continue; }
            // The response is closed here for every request, including the early returns in Handle
            // that only set a status code; a failure in Handle answers 500.
            try { Handle(ctx); } catch (Exception) { try { ctx.Response.StatusCode = 500; } catch (Exception) { } }
            finally { try { ctx.Response.Close(); } catch (Exception) { } }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var remote = context.Request.RemoteEndPoint?.Address;
        var response = context.Response;

        // Nothing answers strangers: only this network.
        if (remote == null || !IsLocalNetwork(remote)) { response.StatusCode = 403; return; }

        // A wrong token costs a few minutes of silence, per address.
        var key = remote.ToString();
        var now = DateTime.UtcNow;
        if (_failures.TryGetValue(key, out var state) && state.Blocked > now)
        {
            response.StatusCode = 429;
            return;
        }

        var header = context.Request.Headers["Authorization"] ?? "";
        // A missing header or one without the exact "Bearer " prefix is compared as an empty byte
        // array, and FixedTimeEquals returns false when the two lengths differ.
        var presented = Encoding.UTF8.GetBytes(header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "");
        if (!CryptographicOperations.FixedTimeEquals(presented, _token))
        {
            // A failure adds to the earlier ones only if their window began within the last
            // minute; otherwise the count restarts at 1. For example, wrong tokens at 0, 10, 20,
            // 30 and 40 seconds give counts 1 to 5, and the fifth blocks the address until 40
            // seconds plus five minutes.
            var count = state.Window > now.AddMinutes(-1) ? state.Count + 1 : 1;
            var window = count == 1 ? now : state.Window;
            _failures[key] = (count, window, count >= 5 ? now.AddMinutes(5) : DateTime.MinValue);
            response.StatusCode = 401;
            return;
        }

        // A correct token clears the address's record, even a count that has not yet reached the
        // block.
        _failures.TryRemove(key, out _);
        // Method and path are checked only after authentication, so a caller without a valid token
        // gets 401 and never 404. A trailing slash on the path is accepted.
        if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath.TrimEnd('/') != "/sluice/v1/summary")
        {
            response.StatusCode = 404;
            return;
        }

        // The callback runs on the listener thread, once for each authorized request.
        var body = JsonSerializer.SerializeToUtf8Bytes(_summary(), Json);
        response.ContentType = "application/json";
        response.Headers["Cache-Control"] = "no-store";   // live numbers, never a cached answer
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    /// <summary>True for loopback, link-local and the three private ranges.</summary>
    public static bool IsLocalNetwork(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;   // fe80::/10, fc00::/7

        var b = address.GetAddressBytes();
        // Matches 10/8, 172.16/12, 192.168/16 and 169.254/16.
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254);
    }

    public void Dispose()
    {
        _running = false;
        try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        // Waits at most two seconds for the serve loop to end.
        _thread.Join(TimeSpan.FromSeconds(2));
    }
}
