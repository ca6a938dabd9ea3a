/*
 * Sends a bug report to SelroNix's site: the description, a reply address, the program's version,
 * the system and, when attached, a screenshot, as one multipart post.
 */
using System.Runtime.InteropServices;

namespace SelroNix.Ui;

public static class BugReports
{
    /// <summary>
    /// This reads the same registry value that AppRegistration uses, so it returns null on
    /// non-Windows or for an unregistered app.
    /// </summary>
    public static string? RegisteredEmail(string appCode) => AppRegistration.RegisteredEmail(appCode);

    /// <summary>What goes with every report besides what the user writes.</summary>
    public static string Details(string appName) =>
        $"{appName} {Updates.Display(Updates.CurrentVersion)}, {RuntimeInformation.OSDescription}, PC {Environment.MachineName}";

    public static async Task<RegistrationAnswer> SendAsync(string appCode, string appName, string description, string email,
        byte[]? screenshot, HttpMessageHandler? handler, string site)
    {
        // A blank description is refused before any network call is made.
        if (string.IsNullOrWhiteSpace(description)) return new(false, "Describe what went wrong first.");
        try
        {
            // There is no timeout set here, so HttpClient's default applies.
            using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            using var form = new MultipartFormDataContent
            {
                { new StringContent(appCode), "app" },
                { new StringContent(description), "description" },
                { new StringContent(email ?? ""), "email" },
                { new StringContent(Details(appName)), "details" },
            };
            // The screenshot bytes go as a file part named screenshot.png. A null screenshot
            // leaves that part out.
            if (screenshot is not null) form.Add(new ByteArrayContent(screenshot), "screenshot", "screenshot.png");
            using var response = await http.PostAsync(site.TrimEnd('/') + "/api/bugs", form).ConfigureAwait(false);
            // Only the status code matters; the response body is never read.
            return response.IsSuccessStatusCode
                ? new(true, "Sent. Thank you!")
                : new(false, $"The report wasn't accepted ({(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only request failures and cancellations or timeouts become answers. Other exceptions
            // propagate.
            return new(false, "Couldn't send the report: " + ex.Message);
        }
    }
}
