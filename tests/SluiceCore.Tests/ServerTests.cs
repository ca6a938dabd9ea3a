/*
 * Runs each job that contacts outside servers against a local Stub server: threat blocklist
 * download and matching, file reputation lookups, licence activation and trial counting, price
 * fetching, update discovery and hash-checked download, release notes, registration and bug
 * reports. Every test starts and disposes its own Stub, so each one gets a fresh port pair and
 * data folder. The threat-list cache is a fixed file on disk, so that test deletes it both before
 * and after it runs.
 */
using System.Security.Cryptography;
using SelroNix.Ui;
using Sluice.Core.Alerts;
using Sluice.Core.Demo;
using Sluice.Core.Licensing;
using Sluice.Core.Security;
using Sluice.Core.Storage;
using Sluice.Core.Traffic;

namespace Sluice.Core.Tests;

/// <summary>The jobs that reach outside servers, each against the stand-in under stubs/.</summary>
public class ServerTests
{
    private static readonly AppIdentity Tool = new("tool", "C:\\tool.exe", "Tool");

    [Fact]
    public async Task The_threat_list_is_downloaded_cached_and_matched_against_connections()
    {
        using var stub = new Stub();
        // The list mixes a comment line, one valid address, a line that is not an address and
        // blank lines. Only the address is counted.
        stub.Write("blocklist.txt", "# botnet servers\n10.66.0.9\nnot an address\n\n");
        // Removing a leftover cache forces RefreshAsync to download from the stub.
        if (File.Exists(ThreatIntel.CachePath)) File.Delete(ThreatIntel.CachePath);
        using var db = SluiceDatabase.InMemory();
        var threats = new ThreatIntel(new AlertCenter(db, new TrafficLog(db), () => new AlertSettings()),
            stub.Http + "/downloads/ipblocklist_recommended.txt");
        try
        {
            await threats.RefreshAsync();
            Assert.Equal(1, threats.Count);
            string? hit = null;
            threats.BadHostContacted += (_, remote) => hit = remote;
            threats.Check([new ConnectionDelta(Tool, "10.66.0.8", 443, 6, 1, 1), new ConnectionDelta(Tool, "10.66.0.9", 443, 6, 1, 1)]);
            // Contacting the same host a second time adds no second alert: only one ThreatHost
            // alert is stored.
            threats.Check([new ConnectionDelta(Tool, "10.66.0.9", 443, 6, 1, 1)]);
            Assert.Equal("10.66.0.9", hit);
            Assert.Equal(AlertType.ThreatHost, Assert.Single(db.Alerts(DateTime.UtcNow.AddMinutes(-1))).Type);
        }
        finally { File.Delete(ThreatIntel.CachePath); }
    }

    [Fact]
    public async Task A_program_flagged_on_the_reputation_service_is_saved_and_alerted()
    {
        using var stub = new Stub();
        // The file key is the lower-case hex SHA-256 of the bytes "tool". The four counts in the
        // stub line add up to the 70 engines shown in the description.
        var sha = Convert.ToHexStringLower(SHA256.HashData("tool"u8));
        stub.Write("virustotal.txt", $"{sha} 3 1 50 16\n");
        using var db = SluiceDatabase.InMemory();
        using var reputation = new ReputationService(db, new AlertCenter(db, new TrafficLog(db), () => new AlertSettings()),
            () => "key", stub.Http + "/api/v3/files/");
        // Check works in the background, so the test polls for up to 50 rounds of 100 ms until an
        // alert appears.
        reputation.Check(Tool, sha);
        for (var i = 0; i < 50 && db.UnreadAlerts() == 0; i++) await Task.Delay(100);

        // A saved row with a malicious count reads as "Malicious (n of total engines)", and the
        // alert names the app's display name.
        Assert.Equal("Malicious (3 of 70 engines)", ReputationService.Describe(db.Reputation(sha)));
        Assert.Equal("Tool is flagged as malicious", Assert.Single(db.Alerts(DateTime.UtcNow.AddMinutes(-1))).Title);
        Assert.Null(reputation.LastError);
        // An all-zero result reads as unknown. A row with only suspicious hits reads as
        // suspicious, out of the total given.
        Assert.Equal("Not known to VirusTotal", ReputationService.Describe((0, 0, 0, DateTime.UtcNow)));
        Assert.Equal("Suspicious (1 of 9 engines)", ReputationService.Describe((0, 1, 9, DateTime.UtcNow)));
    }

    [Fact]
    public async Task The_licence_server_refuses_and_the_trial_still_counts_down()
    {
        using var stub = new Stub();
        var cache = Directory.CreateTempSubdirectory("sluice-licence").FullName;
        // The stub refuses activation, and the client reports this as LicenseRejectedException. A
        // separate cache folder keeps the real licence cache untouched.
        using (var client = new SelroNixLicensingClient(stub.Http, "slu", "ANY-KEY", cache))
            await Assert.ThrowsAsync<LicenseRejectedException>(() => client.ActivateAsync());
        Directory.Delete(cache, true);

        var now = new DateTime(2026, 12, 24, 12, 0, 0, DateTimeKind.Utc);
        var clock = now;
        // The clock is a captured variable, so the test can move time between Refresh calls.
        var store = new MemoryTrialStore(new TrialRecord(now.AddDays(-3.5), now.AddDays(-1)));
        var trial = new SluiceTrial([store], () => clock, () => true);
        // With this record and the clock at "now", 11 days are left.
        Assert.Equal((true, 11), (trial.IsActive, trial.DaysLeft));
        clock = now.AddDays(-2); // the clock turned back spends nothing
        trial.Refresh();
        Assert.Equal(11, trial.DaysLeft);
        // Eleven days past "now" the trial has expired and shows zero days.
        clock = now.AddDays(11);
        trial.Refresh();
        Assert.Equal((false, 0), (trial.IsActive, trial.DaysLeft));
        // With the third callback returning false, the trial is inactive even on a fresh clock.
        Assert.False(new SluiceTrial([store], () => now, () => false).IsActive);
        // One store reporting tampering ends the trial, even when another store holds a valid
        // record.
        Assert.False(new SluiceTrial([new MemoryTrialStore(new TrialRecord(now, now)), new Tampered()], () => now).IsActive);
    }

    /// <summary>
    /// Always reports tampering and has no record, and it ignores writes.
    /// </summary>
    private sealed class Tampered : ITrialStore
    {
        public TrialRecord? Read(out bool tampered) { tampered = true; return null; }
        public void Write(TrialRecord record) { }
    }

    [Fact]
    public async Task Prices_come_from_the_site_and_a_half_answer_keeps_the_fallback()
    {
        using var stub = new Stub();
        // Besides the yearly and lifetime plans, the stub also lists a free plan.
        stub.Write("pricing/sluice.json", """{"plans":[{"id":"yearly","price":240},{"id":"lifetime","price":600},{"id":"free","price":0}]}""");
        using var http = new HttpClient();
        var prices = await SluicePurchase.FetchPricesAsync(http, url: stub.Http + "/api/products/sluice/pricing");
        Assert.Equal(new SluicePrices(240, 600), prices);
        // The yearly price per month is 240 / 12 = 20.
        Assert.Equal(20, prices!.YearlyPerMonth);
        // Both yearly and lifetime plans are required, so a partial answer yields null and the
        // caller keeps its fallback. Invalid JSON and an unknown product also yield null.
        Assert.Null(SluicePurchase.ParsePrices("""{"plans":[{"id":"yearly","price":240}]}"""));
        Assert.Null(SluicePurchase.ParsePrices("not json"));
        Assert.Null(await SluicePurchase.FetchPricesAsync(http, url: stub.Http + "/api/products/none/pricing"));
        Assert.EndsWith("?buy=yearly", SluicePurchase.CheckoutUrl(SluicePlan.Yearly));
    }

    [Fact]
    public async Task An_update_is_found_downloaded_and_checked_and_a_wrong_hash_is_refused()
    {
        using var stub = new Stub();
        // Two releases are present. From version 2.0, only the newer 2.1.0 is offered.
        stub.Write("releases/sluice/2.1.0/SluiceSetup.exe", "new build");
        stub.Write("releases/sluice/1.9.0/SluiceSetup.exe", "old build");
        var folder = Directory.CreateTempSubdirectory("sluice-updates").FullName;
        // The handler routes every https request to the stub and trusts only the stub's
        // certificate.
        using var handler = stub.Https();
        try
        {
            var release = await Updates.FindAsync("sluice", new Version(2, 0), handler);
            Assert.NotNull(release);
            Assert.Equal(("2.1.0", true), (release.Version, release.IsInstaller));
            // Already on 2.1, nothing newer exists, so the result is null.
            Assert.Null(await Updates.FindAsync("sluice", new Version(2, 1), handler));

            // The downloaded file has the expected content. The download object is disposed as
            // soon as it has been read.
            using (var download = await Updates.DownloadVerifiedAsync(release, null, handler, folder))
                Assert.Equal("new build", File.ReadAllText(download.Path));

            // Both the file name and the hash are changed to ones that do not match. The download
            // throws InvalidDataException, and no file is left behind.
            var wrong = release with { FileName = "Other.exe", Sha256 = new string('0', 64) };
            await Assert.ThrowsAsync<InvalidDataException>(() => Updates.DownloadVerifiedAsync(wrong, null, handler, folder));
            Assert.False(File.Exists(Path.Combine(folder, "Other.exe")));

            // FirstOffer is true only the first time for a given release and folder.
            Assert.True(Updates.FirstOffer("sluice", release, folder));
            Assert.False(Updates.FirstOffer("sluice", release, folder));
            // After Skip, LastCheck for this product returns null together with true.
            Updates.Skip("sluice", release, folder);
            Assert.Equal((null, true), Updates.LastCheck("sluice", folder));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Update_answers_are_held_to_a_bare_exe_name_sha256_and_https_on_the_site()
    {
        var sha = new string('a', 64);
        // An empty hash argument falls back to a valid 64-digit hex hash.
        string Json(string file, string url, string hash = "") =>
            $$"""{"fileName":"{{file}}","version":"2.0.1","url":"{{url}}","sha256":"{{(hash == "" ? sha : hash)}}"}""";
        // Accepted: a bare .exe name, https, the site's host and 64 hex digits. Each of the
        // following rejects one deviation: a path, an .msi, http, another host, non-hex digits.
        Assert.NotNull(Updates.Parse(Json("S.exe", "https://selronix.example/f/S.exe")));
        Assert.Null(Updates.Parse(Json("../S.exe", "https://selronix.example/f/S.exe")));
        Assert.Null(Updates.Parse(Json("S.msi", "https://selronix.example/f/S.msi")));
        Assert.Null(Updates.Parse(Json("S.exe", "http://selronix.example/f/S.exe")));
        Assert.Null(Updates.Parse(Json("S.exe", "https://elsewhere.example/f/S.exe")));
        Assert.Null(Updates.Parse(Json("S.exe", "https://selronix.example/f/S.exe", new string('g', 64))));
        // A file name containing a folder is rejected even for a release built in code.
        Assert.False(Updates.IsAcceptable(new UpdateRelease("a/S.exe", "2.0", "https://selronix.example/S.exe", 0, sha)));
        // A trailing zero revision is dropped from the displayed version.
        Assert.Equal("2.0.1", Updates.Display(new Version(2, 0, 1, 0)));
    }

    [Fact]
    public void Release_notes_split_headers_bullets_and_continuations()
    {
        // Text before the first "##" header is ignored, and " - " separates the version from the
        // date. An indented line continues the previous bullet and is joined to it with a space.
        // Blank lines and \r\n endings are tolerated.
        var notes = ReleaseNotes.Parse("intro\n## 2.1 - 1 May 2026\n- Faster\n  and smaller\n- Fix\n\n## 2.0\r\n- First\n");
        Assert.Equal(2, notes.Count);
        Assert.Equal(("2.1", "1 May 2026"), (notes[0].Version, notes[0].Date));
        Assert.Equal(["Faster and smaller", "Fix"], notes[0].Changes);
        Assert.Equal(("2.0", "", "First"), (notes[1].Version, notes[1].Date, notes[1].Changes.Single()));
        // The test assembly carries no release notes, so Load returns an empty list.
        Assert.Empty(ReleaseNotes.Load(typeof(ServerTests).Assembly));
    }

    [Fact]
    public async Task Registration_is_refused_and_a_bug_report_is_stored()
    {
        using var stub = new Stub();
        // The stub refuses to send a registration code, and the answer reports failure.
        var answer = await AppRegistration.SendCodeAsync("me@example.com", "sluice", null, stub.Http);
        Assert.False(answer.Ok);
        Assert.Equal("SLU", AppRegistration.AppCodeFor("sluice"));

        // A description that is only blank is refused.
        Assert.False((await BugReports.SendAsync("SLU", "Sluice", " ", "", null, null, stub.Http)).Ok);
        // The report is stored under "bugs" in the stub's folder, as a report.txt plus the given
        // bytes saved as screenshot.png.
        Assert.True((await BugReports.SendAsync("SLU", "Sluice", "It froze", "me@example.com", [1, 2], null, stub.Http)).Ok);
        var report = Directory.GetDirectories(Path.Combine(stub.Folder, "bugs")).Single();
        Assert.Contains("description: It froze", File.ReadAllText(Path.Combine(report, "report.txt")));
        Assert.True(File.Exists(Path.Combine(report, "screenshot.png")));
    }
}
