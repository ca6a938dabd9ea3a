/*
 * STAND-IN for two outside services:
 * - VirusTotal's file lookup (/api/v3/files/{sha256}), answered from virustotal.txt, one
 *   "sha256 malicious suspicious harmless undetected" line per known file; an unknown hash is 404
 *   as on the real service, and a request without an x-apikey header is 401;
 * - the abuse.ch IP blocklist (/downloads/ipblocklist_recommended.txt), served from blocklist.txt.
 */
namespace Sluice.Stubs;

public static class ThirdParty
{
    public static void Map(WebApplication app, string data)
    {
        app.MapGet("/api/v3/files/{sha256}", (string sha256, HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(request.Headers["x-apikey"])) return Results.Unauthorized();
            var path = Path.Combine(data, "virustotal.txt");
            var known = File.Exists(path)
                ? File.ReadLines(path).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .FirstOrDefault(p => p.Length == 5 && p[0].Equals(sha256, StringComparison.OrdinalIgnoreCase))
                : null;
            if (known is null) return Results.NotFound();
            return Results.Json(new
            {
                data = new
                {
                    id = sha256,
                    attributes = new
                    {
                        last_analysis_stats = new
                        {
                            malicious = int.Parse(known[1]), suspicious = int.Parse(known[2]),
                            harmless = int.Parse(known[3]), undetected = int.Parse(known[4]),
                        },
                    },
                },
            });
        });

        app.MapGet("/downloads/ipblocklist_recommended.txt", () =>
        {
            var path = Path.Combine(data, "blocklist.txt");
            return File.Exists(path) ? Results.Text(File.ReadAllText(path)) : Results.NotFound();
        });
    }
}
