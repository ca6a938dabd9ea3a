/*
 * Registration with SelroNix's site: a code is mailed to the address the program was downloaded
 * with, and verifying it returns the download date. The outcome is kept per app code under
 * HKCU\Software\SelroNix\<code>, where IsRegistered and the trial report read and write it.
 */
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace SelroNix.Ui;

/// <summary>
/// Result shared by registration and bug reports. Ok tells whether the call worked, and Message is
/// text to show the user. DownloadedUtc is set only when a successful reply carries a downloadedUtc
/// string that parses.
/// </summary>
public sealed record RegistrationAnswer(bool Ok, string Message, DateTime? DownloadedUtc = null);

public static class AppRegistration
{
    /// <summary>
    /// The app code is appended straight after this root, so the trailing backslash is what
    /// separates the two, as in the subkey ending "\SLU".
    /// </summary>
    private const string KeyRoot = @"Software\SelroNix\";

    /// <summary>The three-letter code the site and the registry know an app by: "sluice" is "SLU".</summary>
    public static string AppCodeFor(string slug) => slug.Trim()[..3].ToUpperInvariant();

    /// <summary>
    /// An app counts as registered once a string Email value exists under its key. Off Windows this
    /// is always false.
    /// </summary>
    public static bool IsRegistered(string appCode) => RegisteredEmail(appCode) is not null;

    internal static string? RegisteredEmail(string appCode)
    {
        // The guard keeps every Registry call Windows-only. Elsewhere there is simply no
        // registration.
        if (!OperatingSystem.IsWindows()) return null;
        // OpenSubKey gives null for a missing key, so ?. turns an unregistered app into null. A
        // non-string Email value also becomes null through the as cast.
        using var key = Registry.CurrentUser.OpenSubKey(KeyRoot + appCode);
        return key?.GetValue("Email") as string;
    }

    public static void SaveRegistration(string appCode, string email, DateTime? downloadedUtc) => Write(appCode, key =>
    {
        key.SetValue("Email", email);
        // A null date leaves any earlier DownloadedUtc value in place. The "o" round-trip format
        // keeps the UTC marker for later parsing.
        if (downloadedUtc is { } d) key.SetValue("DownloadedUtc", d.ToString("o"));
    });

    /// <summary>Leaves the trial's state where the maker's other programs and support can read it.</summary>
    public static void ReportTrial(string appCode, DateTime startedUtc, int daysLeft, bool active) => Write(appCode, key =>
    {
        key.SetValue("TrialStartedUtc", startedUtc.ToString("o"));
        key.SetValue("TrialDaysLeft", daysLeft);
        // The int overloads store these as DWORD values, with TrialActive as 1 or 0.
        key.SetValue("TrialActive", active ? 1 : 0);
    });

    /// <summary>
    /// The full slug, not the three-letter code, goes to the site as "app". The success message is
    /// used only on a success status.
    /// </summary>
    public static Task<RegistrationAnswer> SendCodeAsync(string email, string slug, HttpMessageHandler? handler, string site)
        => PostAsync(site, "/api/register/code", new { email, app = slug }, handler, "We've sent a code to " + email + ".");

    /// <summary>
    /// Verifying writes nothing locally. A caller that wants the result kept must pass the answer's
    /// date to SaveRegistration.
    /// </summary>
    public static Task<RegistrationAnswer> VerifyAsync(string email, string code, string slug, HttpMessageHandler? handler, string site)
        => PostAsync(site, "/api/register/verify", new { email, code, app = slug }, handler, "Registered. Thank you!");

    private static async Task<RegistrationAnswer> PostAsync(string site, string path, object body, HttpMessageHandler? handler, string okMessage)
    {
        try
        {
            // With a supplied handler, disposeHandler false leaves it usable after this client is
            // disposed.
            using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            // When the timeout expires it surfaces as TaskCanceledException, which the catch below
            // turns into a failed answer.
            http.Timeout = TimeSpan.FromSeconds(20);
            using var response = await http.PostAsJsonAsync(site.TrimEnd('/') + path, body).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An empty body is read as "{}" so that a bodiless error still gets the status
            // message. A body that is not JSON throws JsonException and is caught.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            var root = doc.RootElement;
            string? Field(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) ? v.GetString() : null;
            if (!response.IsSuccessStatusCode)
                return new(false, Field("error") ?? $"The site said no ({(int)response.StatusCode}).");
            // RoundtripKind keeps a trailing Z as UTC. A missing or unparsable date still gives Ok
            // with a null date.
            return new(true, okMessage, DateTime.TryParse(Field("downloadedUtc"), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only network, timeout and JSON failures become answers. Any other exception reaches
            // the caller.
            return new(false, "Couldn't reach selronix.example: " + ex.Message);
        }
    }

    private static void Write(string appCode, Action<RegistryKey> write)
    {
        if (!OperatingSystem.IsWindows()) return;
        // CreateSubKey opens the key or creates it, so the first write for an app makes its key.
        using var key = Registry.CurrentUser.CreateSubKey(KeyRoot + appCode);
        write(key);
    }
}
