/*
 * Fetches another machine's summary over HTTP and turns every outcome into either a deserialized
 * summary or a short message. FetchAsync builds the URL from the address and port and sends the
 * token as a bearer header through one shared HttpClient. It then maps each refusal code the agent
 * can send to a matching sentence.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Sluice.Core.Remote;

/// <summary>
/// What a relative's machine says about its own. A failure to reach it is a
/// sentence, never an exception that would take the dashboard with it.
/// </summary>
public static class RemoteClient
{
    /// <summary>
    /// One client is shared by all calls.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<(RemoteSummary? Summary, string? Error)> FetchAsync(
        string address, int port, string token, CancellationToken cancel = default)
    {
        var host = FormatHost(address);
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"http://{host}:{port}/sluice/v1/summary");
        request.Headers.Authorization = new("Bearer", token);

        try
        {
            using var response = await Http.SendAsync(request, cancel);
            // Any status without its own case, such as 404, becomes a message with the bare
            // number, for example "Answered 404."
            return response.StatusCode switch
            {
                System.Net.HttpStatusCode.OK => (await response.Content.ReadFromJsonAsync<RemoteSummary>(Json, cancel), null),
                System.Net.HttpStatusCode.Unauthorized => (null, "Wrong access token."),
                System.Net.HttpStatusCode.TooManyRequests => (null, "Locked out for a few minutes after wrong tokens."),
                System.Net.HttpStatusCode.Forbidden => (null, "That PC only answers its own local network."),
                var other => (null, $"Answered {(int)other}."),
            };
        }
        catch (TaskCanceledException)
        {
            // Covers both the four-second timeout and cancellation through the caller's token.
            return (null, "Offline (no answer).");
        }
        catch (HttpRequestException ex)
        {
            // Connection failures such as a refused or unreachable host arrive here.
            return (null, "Offline: " + ex.Message);
        }
        catch (JsonException)
        {
            // A success whose body isn't a summary, such as another web service on that port.
            return (null, "Answered, but not with a summary.");
        }
    }

    /// <summary>
    /// For example "fe80::1" becomes "[fe80::1]", while host names and IPv4 addresses pass through
    /// unchanged.
    /// </summary>
    private static string FormatHost(string address)
    {
        // An IPv6 literal goes in brackets inside a URL.
        return !System.Net.IPAddress.TryParse(address, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6
            ? address
            : $"[{address}]";
    }
}
