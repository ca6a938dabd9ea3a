/*
 * STAND-IN for the maker's site as Sluice calls it:
 * - the licence API (/v1/client/licenses/...): refuses every key, so licence checks stay in force;
 * - the update feed (/api/downloads/{slug}): the newest release under releases/{slug}/{version}/,
 *   with its real SHA-256, downloaded from /files/... on the https port of the host that was asked;
 * - the pricing JSON (/api/products/{slug}/pricing): pricing/{slug}.json as it is;
 * - registration (/api/register/code, /verify): refused;
 * - bug reports (/api/bugs): each one stored as a folder under bugs/.
 */
using System.Security.Cryptography;

namespace Sluice.Stubs;

public static class MakerSite
{
    public static void Map(WebApplication app, string data, int httpsPort)
    {
        app.MapPost("/v1/client/licenses/{action}", (string action) =>
            Results.BadRequest("License key not recognised."));

        app.MapGet("/api/downloads/{slug}", (string slug, HttpRequest request) =>
        {
            var newest = Directory.Exists(Path.Combine(data, "releases", slug))
                ? Directory.GetFiles(Path.Combine(data, "releases", slug), "*.exe", SearchOption.AllDirectories)
                    .Select(f => (File: f, Version: Version.TryParse(Path.GetFileName(Path.GetDirectoryName(f)), out var v) ? v : null))
                    .Where(r => r.Version is not null).MaxBy(r => r.Version)
                : default;
            if (newest.File is null) return Results.NotFound();
            using var stream = File.OpenRead(newest.File);
            var name = Path.GetFileName(newest.File);
            return Results.Json(new
            {
                fileName = name,
                version = newest.Version!.ToString(),
                url = $"https://{request.Host.Host}:{httpsPort}/files/{slug}/{newest.Version}/{Uri.EscapeDataString(name)}",
                sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)),
                sizeBytes = stream.Length,
            });
        });

        app.MapGet("/files/{slug}/{version}/{name}", (string slug, string version, string name) =>
        {
            var path = Path.Combine(data, "releases", slug, version, name);
            return Path.GetFileName(name) == name && File.Exists(path)
                ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });

        app.MapGet("/api/products/{slug}/pricing", (string slug) =>
        {
            var path = Path.Combine(data, "pricing", Path.GetFileName(slug) + ".json");
            return File.Exists(path) ? Results.Text(File.ReadAllText(path), "application/json") : Results.NotFound();
        });

        app.MapPost("/api/register/{step}", (string step) =>
            Results.Json(new { error = "Registration isn't open on this stand-in." }, statusCode: 403));

        app.MapPost("/api/bugs", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var folder = Path.Combine(data, "bugs", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"));
            Directory.CreateDirectory(folder);
            await File.WriteAllLinesAsync(Path.Combine(folder, "report.txt"), form.Select(f => $"{f.Key}: {f.Value}"));
            foreach (var file in form.Files)
            {
                await using var target = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName)));
                await file.CopyToAsync(target);
            }
            return Results.Ok();
        });
    }
}
