/*
 * Builds one fixed office workstation and writes it into the local database for the demo and
 * screenshot modes: settings with limits, rules and profiles, a trial, network devices, a remote
 * PC summary, hourly usage, connections, fingerprints and an activity timeline. Seed is the entry
 * point that writes the tables. HourBytes turns each app's pattern into bytes per hour, Split
 * spreads those bytes across the app's servers, and Timeline yields dated log and alert writers
 * that Seed runs in time order. Every varying number comes from Noise, which is deterministic, so
 * every run with the same clock and time zone produces the same figures.
 */
using System.Globalization;
using Sluice.Core.Alerts;
using Sluice.Core.Firewall;
using Sluice.Core.Licensing;
using Sluice.Core.Limits;
using Sluice.Core.Remote;
using Sluice.Core.Rules;
using Sluice.Core.Settings;
using Sluice.Core.Storage;
using Sluice.Core.Traffic;

// The synthetic workstation behind the demo and screenshot modes: one place defines the apps, the
// limits, the rules and the rest of what the screenshots show, so the captures and the clickable
// app stay the same picture.
namespace Sluice.Core.Demo;

/// <summary>
/// Everything here is static and read-only apart from the database writes in Seed, so callers can
/// use any member in any order.
/// </summary>
public static class DemoData
{
    // Every number the demo prints, in one place so a screenshot cannot drift out of date.
    public const string ComputerName = "WORKSTATION-07";
    public const string Address = "192.168.1.23";
    public const string NetworkName = "Office Wi-Fi";
    public const string RemotePcName = "Reception PC";
    public const string RemotePcAddress = "192.168.1.42";
    public const string RemoteMachine = "RECEPTION-PC";
    /// <summary>
    /// The link speeds feed both the settings and the limit ladder, so limit descriptions in the
    /// timeline match the Settings screen.
    /// </summary>
    public const double DownloadMbps = 100;
    public const double UploadMbps = 20;
    /// <summary>
    /// Usage history reaches this many days back. Connections cover the shorter ConnectionDays
    /// window.
    /// </summary>
    public const int HistoryDays = 35;
    public const int ConnectionDays = 29;
    /// <summary>
    /// 49 hours. It dates the trial start, the first sightings of devices, the first timeline entry
    /// and the reputation checks.
    /// </summary>
    public static readonly TimeSpan TrialUsed = TimeSpan.FromDays(2) + TimeSpan.FromHours(1);
    /// <summary>
    /// Contoso writes no traffic from this long ago on, and its threat alert and block entry are
    /// dated here.
    /// </summary>
    private static readonly TimeSpan BlockedFor = TimeSpan.FromHours(30);
    /// <summary>
    /// IP protocol numbers for TCP and UDP as carried in connection rows.
    /// </summary>
    private const byte Tcp = 6, Udp = 17;
    /// <summary>
    /// One binary gigabyte, 1,073,741,824 bytes.
    /// </summary>
    private const double Gb = 1024.0 * 1024 * 1024;
    /// <summary>
    /// The two tokens are only stored after passing through SluiceSettings.Protect in
    /// CreateSettings.
    /// </summary>
    private const string ThisPcToken = "q7Rk2VbN9xTzL4mWc8HsJ3pF6dYgA1eU";
    private const string RemotePcToken = "Hn4cW8sLm2QxT6vRb9KpZ3dJ7fYa5uEg";
    private const string Microsoft = "Microsoft Corporation";

    // Hour-of-day weights for each usage pattern.
    private static readonly double[] WorkDay = [.02,.02,.02,.02,.02,.02,.05,.3,1,1,1,1,.6,1,1,1,1,.5,.25,.25,.25,.25,.08,.05];
    /// <summary>
    /// Each array has 24 entries, one for each local hour. HourBytes divides by the array's sum, so
    /// only the relative sizes matter.
    /// </summary>
    private static readonly double[] WorkWeekend = [.02,.02,.02,.02,.02,.02,.02,.05,.2,.4,.6,.6,.6,.6,.6,.6,.5,.4,.3,.3,.2,.1,.05,.02];
    private static readonly double[] LeisureDay = [.1,.05,.03,.03,.03,.03,.03,.05,.2,.2,.2,.2,.3,.2,.2,.2,.2,.5,1,1,1,1,.8,.4];
    private static readonly double[] LeisureWeekend = [.3,.15,.05,.03,.03,.03,.05,.1,.3,.6,.9,1,1,1,1,1,1,1,1,1,1,1,.9,.6];
    private static readonly double[] Background = [.6,.8,1.5,1.5,1,.4,.3,.3,.3,.3,.3,.3,.3,.3,.3,.3,.3,.3,.3,.3,.3,.3,.4,.5];
    /// <summary>
    /// The ids are fixed, so reseeding reuses the same rule, group, profile and remote PC ids.
    /// </summary>
    private static readonly Guid WorkHoursId = new("5a1c0001-0d3e-4c6e-9a10-000000000001"),
        CallsFirstId = new("5a1c0001-0d3e-4c6e-9a10-000000000002"), DataCapId = new("5a1c0001-0d3e-4c6e-9a10-000000000003"),
        DownloadersId = new("5a1c0001-0d3e-4c6e-9a10-000000000010"), OfficeProfileId = new("5a1c0001-0d3e-4c6e-9a10-000000000020"),
        HomeProfileId = new("5a1c0001-0d3e-4c6e-9a10-000000000021"), TravelProfileId = new("5a1c0001-0d3e-4c6e-9a10-000000000022"),
        RemotePcId = new("5a1c0001-0d3e-4c6e-9a10-000000000030");

    // Keys built the way the live app builds them (AppIdentity).
    private static AppIdentity App(string path, string name) => new(AppIdentity.KeyFor(path), path, name);
    /// <summary>
    /// The share is the endpoint's fraction of its app's hourly bytes. Split gives the last
    /// endpoint whatever is left.
    /// </summary>
    private static DemoEndpoint E(string address, string host, ushort port, double share, byte protocol = Tcp) => new(address, host, port, protocol, share);
    /// <summary>
    /// Copies the key, path and display name into the reference form that settings lists use.
    /// </summary>
    public static AppRef Ref(AppIdentity app) => new() { Key = app.Key, ExePath = app.ExePath, DisplayName = app.DisplayName };
    public static readonly AppIdentity Edge = App(@"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe", "Microsoft Edge");
    public static readonly AppIdentity Teams = App(@"C:\Program Files\WindowsApps\MSTeams_25290.205.4069.4894_x64__8wekyb3d8bbwe\ms-teams.exe", "Microsoft Teams");
    public static readonly AppIdentity Steam = App(@"C:\Program Files (x86)\Steam\steam.exe", "Steam");
    public static readonly AppIdentity Epic = App(@"C:\Program Files (x86)\Epic Games\Launcher\Portal\Binaries\Win64\EpicGamesLauncher.exe", "Epic Games Launcher");
    public static readonly AppIdentity BattleNet = App(@"C:\Program Files (x86)\Battle.net\Battle.net.exe", "Battle.net");
    public static readonly AppIdentity OneDrive = App(@"C:\Program Files\Microsoft OneDrive\OneDrive.exe", "Microsoft OneDrive");
    public static readonly AppIdentity Spotify = App(@"C:\Program Files\WindowsApps\SpotifyAB.SpotifyMusic_1.248.433.0_x64__zpdnekdrzrea0\Spotify.exe", "Spotify");
    public static readonly AppIdentity Zoom = App(@"C:\Program Files\Zoom\bin\Zoom.exe", "Zoom");
    public static readonly AppIdentity WindowsUpdate = App(@"C:\Windows\System32\svchost.exe", "Windows Update");
    public static readonly AppIdentity Outlook = App(@"C:\Program Files\Microsoft Office\root\Office16\OUTLOOK.EXE", "Microsoft Outlook");
    public static readonly AppIdentity VsCode = App(@"C:\Program Files\Microsoft VS Code\Code.exe", "Visual Studio Code");
    public static readonly AppIdentity Defender = App(@"C:\Program Files\Windows Defender\MsMpEng.exe", "Antimalware Service Executable");
    /// <summary>
    /// Uses the live resolver's system identity, so its key matches what the real app records.
    /// </summary>
    public static readonly AppIdentity System = ProcessResolver.SystemApp;
    public static readonly AppIdentity Contoso = App(@"C:\Program Files\Contoso\Updater\ContosoUpdate.exe", "Contoso Updater");

    /// <summary>
    /// The list order is significant: each app's position is passed to HourBytes as a Noise seed,
    /// so reordering or inserting an app changes every generated figure.
    /// </summary>
    public static IReadOnlyList<DemoApp> Apps { get; } =
    [
        new(Edge, 1_900_000, 85_000, 2.4, 0.04, DemoPattern.Work, [E("203.0.113.10","www.bing.com",443,.2), E("203.0.113.24","outlook.office.com",443,.25), E("198.51.100.7","www.wikipedia.org",443,.15), E("198.51.100.31","github.com",443,.4)], Microsoft),
        new(Teams, 520_000, 410_000, 1.3, 0.42, DemoPattern.Work, [E("203.0.113.40","teams.microsoft.com",443,.2), E("203.0.113.41","worldaz.relay.teams.microsoft.com",3478,.8, Udp)], Microsoft),
        new(Steam, 3_200_000, 24_000, 3.5, 0.01, DemoPattern.Leisure, [E("192.0.2.50","cache2.steamcontent.com",80,.7), E("192.0.2.51","cache5.steamcontent.com",80,.28), E("192.0.2.52","api.steampowered.com",443,.02)], "Valve Corp."),
        new(Epic, 900_000, 9_000, 0.8, 0.01, DemoPattern.Leisure, [E("192.0.2.60","download.epicgames.com",443,.9), E("192.0.2.61","launcher-public-service-prod.ol.epicgames.com",443,.1)], "Epic Games Inc."),
        new(BattleNet, 150_000, 4_000, 0.4, 0.02, DemoPattern.Leisure, [E("192.0.2.70","level3.blizzard.com",80,.85), E("192.0.2.71","actual.battle.net",1119,.15)], "Blizzard Entertainment, Inc."),
        new(OneDrive, 60_000, 900_000, 1.1, 0.65, DemoPattern.Work, [E("203.0.113.80","my.microsoftpersonalcontent.com",443,.7), E("203.0.113.81","onedrive.live.com",443,.3)], Microsoft),
        new(Spotify, 42_000, 3_000, 0.25, 0.02, DemoPattern.Work, [E("198.51.100.90","audio-ak.spotifycdn.com",443,.85), E("198.51.100.91","spclient.wg.spotify.com",443,.15)], "Spotify AB"),
        new(Zoom, 18_000, 6_000, 0.35, 0.35, DemoPattern.Work, [E("198.51.100.100","zoom.us",443,.2), E("198.51.100.101","zmc.zoom.us",8801,.8, Udp)], "Zoom Communications, Inc."),
        new(WindowsUpdate, 1_100_000, 12_000, 0.7, 0.01, DemoPattern.Background, [E("203.0.113.110","dl.delivery.mp.microsoft.com",80,.8), E("203.0.113.111","fe3cr.delivery.mp.microsoft.com",443,.2)], Microsoft),
        new(Outlook, 22_000, 8_000, 0.18, 0.25, DemoPattern.Work, [E("203.0.113.120","outlook.office365.com",443,1)], Microsoft),
        new(VsCode, 9_000, 2_000, 0.08, 0.15, DemoPattern.Work, [E("198.51.100.130","marketplace.visualstudio.com",443,.6), E("198.51.100.131","api.github.com",443,.4)], Microsoft),
        new(Defender, 5_000, 1_000, 0.06, 0.05, DemoPattern.Background, [E("203.0.113.140","wdcp.microsoft.com",443,1)], Microsoft),
        new(System, 3_000, 2_000, 0.04, 0.3, DemoPattern.Background, [E("192.0.2.150","time.windows.com",123,1,Udp)], null),
        // Blocked a while ago; the firewall still holds it, so it isn't running.
        new(Contoso, 0, 0, 0.02, 0.4, DemoPattern.Background, [E("203.0.113.66","update.contoso-updater.example",8080,1)], null, Running: false),
    ];

    // The executable names the demo reports as running.
    public static System.Collections.Generic.HashSet<string> RunningExeNames() =>
        Apps.Where(a => a.Running && a.App.ExePath is not null).Select(a => a.ExeName)
            .Concat(["explorer.exe", "sluice.exe"]).ToHashSet(global::System.StringComparer.OrdinalIgnoreCase);

    // Derived from the same Mbps pair the Settings screen takes.
    public static LimitLadder Ladder => LimitLadder.ForLink(DownloadMbps, UploadMbps);

    /// <summary>
    /// Picks a schedule window that contains the current minute, so the screenshot shows the rule
    /// in effect.
    /// </summary>
    public static (List<DayOfWeek> days, int start, int end) WorkHours(DateTime localNow)
    {
        var days = new List<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
        int minutes = localNow.Hour * 60 + localNow.Minute;
        // Inside weekday office hours the window is Monday to Friday, 08:00 to 17:00.
        if (days.Contains(localNow.DayOfWeek) && minutes >= 8 * 60 && minutes < 17 * 60) return (days, 8 * 60, 17 * 60);
        // Otherwise all days are used. The start is 07:00, or the top of the current hour if that
        // is earlier: at 03:15 the start is 180.
        int start = Math.Min(7 * 60, minutes / 60 * 60);
        // Before 23:00 the end is 23:00 (Saturday 10:35 gives 420 to 1380). From 23:00 on, the end
        // is two hours ahead wrapped past midnight: at 23:30 it is (1410 + 120) % 1440 = 90, which
        // is smaller than the start.
        int end = minutes < 23 * 60 ? 23 * 60 : (minutes + 2 * 60) % (24 * 60);
        return (Enum.GetValues<DayOfWeek>().ToList(), start, end);
    }

    /// <summary>
    /// The work-hours window depends on localNow, so the same clock must be passed here as to Seed
    /// for the screenshots to agree.
    /// </summary>
    public static SluiceSettings CreateSettings(DateTime localNow)
    {
        var (days, start, end) = WorkHours(localNow);
        var settings = new SluiceSettings
        {
            DownloadLinkMbps = DownloadMbps,
            UploadLinkMbps = UploadMbps,
            Limits = [new AppLimitSetting { Key = OneDrive.Key, ExePath = OneDrive.ExePath, DisplayName = OneDrive.DisplayName, Step = 5 }],
            PriorityApps = [Ref(Teams), Ref(Zoom)],
            PriorityStrength = PriorityStrength.Balanced,
            Groups = [new AppGroup { Id = DownloadersId, Name = "Downloaders", Apps = [Ref(Steam), Ref(Epic), Ref(BattleNet)], Step = 6 }],
            Rules =
            [
                new RuleSetting { Id = WorkHoursId, Name = "Work hours", Kind = RuleKind.Schedule, Step = 3, Apps = [Ref(Steam), Ref(Epic), Ref(BattleNet)], Days = days, StartMinute = start, EndMinute = end },
                new RuleSetting { Id = CallsFirstId, Name = "Teams calls first", Kind = RuleKind.Priority, Step = 2, Apps = [Ref(OneDrive), Ref(WindowsUpdate)], TriggerApps = [Ref(Teams)] },
                new RuleSetting { Id = DataCapId, Name = "Monthly data cap", Kind = RuleKind.DataCap, AllApps = true, Step = 4, CapGigabytes = 400, Period = CapPeriod.Month },
            ],
            FirewallMode = FirewallMode.Ask,
            AllowedApps = new[] { Edge, Teams, Outlook, OneDrive, Zoom, WindowsUpdate, Defender, System }.Select(Ref).ToList(),
            BlockedApps = [Ref(Contoso)],
            Alerts = new AlertSettings { BandwidthMegabytesPerSecond = 8 },
            WidgetVisible = true,
            RemoteAgentEnabled = true,
            RemoteTokenProtected = SluiceSettings.Protect(ThisPcToken),
            RemotePcs = [new RemotePc { Id = RemotePcId, Name = RemotePcName, Address = RemotePcAddress, TokenProtected = SluiceSettings.Protect(RemotePcToken) }]
        };
        // Three locations with visibly different settings, so switching between them in the clickable
        // screenshot shows the way the product swaps them.
        var office = SluiceProfile.Capture("Office", settings);
        // Each profile is captured from the finished settings and then given a fixed id and its
        // own differences. Office keeps Ask mode and is bound to the demo network name, which
        // matches NetworkName.
        office.Id = OfficeProfileId;
        office.NetworkNames = [NetworkName];
        var home = SluiceProfile.Capture("Home", settings);
        home.Id = HomeProfileId;
        // Home turns the firewall off and is bound to another network name.
        home.FirewallMode = FirewallMode.Off;
        home.NetworkNames = ["Home Wi-Fi"];
        var travel = SluiceProfile.Capture("Travel", settings);
        travel.Id = TravelProfileId;
        // Travel sets Lockdown mode and gets no network names here.
        travel.FirewallMode = FirewallMode.Lockdown;
        settings.Profiles = [office, home, travel];
        // Office is active, matching the firewall mode and network of the top-level settings.
        settings.ActiveProfileId = office.Id;
        return settings;
    }

    // A trial that started TrialUsed ago, held in memory.
    public static SluiceTrial CreateTrial(DateTime nowUtc) => new(
        [new MemoryTrialStore(new TrialRecord(nowUtc - TrialUsed, nowUtc))],
        () => DateTime.UtcNow, () => true);

    // The devices on the demo's network; one has no name and was last seen a day ago.
    public static IReadOnlyList<DeviceRow> Devices(DateTime nowUtc)
    {
        // Devices are first seen at the trial start. The tablet is the exception: it appears three
        // hours ago, the same moment as its NewDevice alert.
        var firstSeen = nowUtc - TrialUsed;
        // Every device except the unnamed one was last seen four minutes ago. The unnamed one was
        // last seen 26 hours ago.
        var leftRecently = nowUtc.AddMinutes(-4);
        return
        [
            new DeviceRow("02:1A:7C:3E:00:01", "192.168.1.1", "gateway.lan", "Ubiquiti Inc.", firstSeen, leftRecently),
            new DeviceRow("02:1A:7C:3E:00:23", Address, $"{ComputerName} (this PC)", "Intel Corporate", firstSeen, leftRecently),
            new DeviceRow("02:1A:7C:3E:00:42", RemotePcAddress, RemoteMachine, "Dell Inc.", firstSeen, leftRecently),
            new DeviceRow("02:1A:7C:3E:00:50", "192.168.1.50", "printer.lan", "Brother Industries, Ltd.", firstSeen, leftRecently),
            new DeviceRow("02:1A:7C:3E:00:57", "192.168.1.57", "Galaxy-Tab-S9", "Samsung Electronics Co., Ltd.", nowUtc.AddHours(-3), leftRecently),
            new DeviceRow("02:1A:7C:3E:00:64", "192.168.1.64", "iPhone", "Apple, Inc.", firstSeen, leftRecently),
            new DeviceRow("02:1A:7C:3E:00:71", "192.168.1.71", "Meeting-Room-TV", "LG Electronics", firstSeen, leftRecently),
            new DeviceRow("02:1A:7C:3E:00:90", "192.168.1.90", "NAS-01", "Synology Incorporated", firstSeen, leftRecently),
            new DeviceRow("02:1A:7C:3E:00:88", "192.168.1.88", null, "Espressif Inc.", firstSeen, nowUtc.AddHours(-26)),
        ];
    }

    // The second workstation the remote view shows; its rates wave with time so the view looks live.
    public static RemoteSummary RemoteSummary(DateTime nowUtc, string version)
    {
        // Seconds since the Unix epoch drive the wave, so every caller at the same instant sees
        // the same rates.
        double t = (nowUtc - DateTime.UnixEpoch).TotalSeconds;
        // The wave multiplies rates by 0.82 to 1.18 and repeats about every 56.5 seconds (2π × 9).
        // Values passed without it, such as Edge's upload of 61,000, stay fixed.
        double wave = 1 + 0.18 * Math.Sin(t / 9);
        return new RemoteSummary(RemoteMachine, version, nowUtc, 2_350_000 * wave, 330_000 * wave, true, true, "Ask", 1,
        [
            new RemoteApp(Teams.DisplayName, 610_000 * wave, 480_000 * wave),
            new RemoteApp(Edge.DisplayName, 1_240_000 * wave, 61_000),
            new RemoteApp(OneDrive.DisplayName, 92_000, 175_000 * wave),
        ],
        [new RemoteAlert("Galaxy-Tab-S9 joined your network", "NewDevice", nowUtc.AddHours(-3))]);
    }

    // Every table a screenshot reads.
    public static void Seed(SluiceDatabase db, DateTime nowUtc, string version)
    {
        // Registers every app, including the stopped Contoso one, at the seeding time.
        db.RecordApps(Apps.Select(a => a.App), nowUtc);
        // Usage by the hour, history through the current hour, scaled to the part of it that has passed.
        long nowHour = SluiceDatabase.HourOf(nowUtc);
        long since = nowHour - (ConnectionDays - 1) * 24L;
        var history = new List<UsageDelta>();
        // The loop runs from 34 days before the current hour through the current hour: 817 hours
        // for a HistoryDays of 35.
        for (long hour = nowHour - (HistoryDays - 1) * 24L; hour <= nowHour; hour++)
        {
            var at = SluiceDatabase.HourStartUtc(hour);
            // The current hour is scaled by how much of it has passed: 15 minutes in gives 0.25.
            // Clamping keeps the factor between 0 and 1.
            double fraction = hour == nowHour ? Math.Clamp((nowUtc - at).TotalHours, 0, 1) : 1;
            var connections = new List<ConnectionDelta>();   // only for the last ConnectionDays days
            for (int index = 0; index < Apps.Count; index++)
            {
                var app = Apps[index];
                var (down, up) = HourBytes(app, index, hour, fraction, nowUtc);
                // Hours with no traffic write neither usage nor connections.
                if (down + up == 0) continue;
                history.Add(new UsageDelta(app.App.Key, hour, down, up));
                if (hour >= since) connections.AddRange(Split(app, down, up));
            }
            // Connections are written per hour, keyed by that hour. Usage is collected and written
            // once after the loop.
            if (connections.Count > 0) db.AddConnections(connections, hour);
        }
        db.AddUsage(history);
        // Every endpoint gets a host name, so connection rows can show names instead of addresses.
        foreach (var endpoint in Apps.SelectMany(a => a.Endpoints))
            db.SetHostName(endpoint.Address, endpoint.HostName, nowUtc);
        foreach (var app in Apps.Where(a => a.App.ExePath is not null))
        {
            // The hash comes from the app key with a fixed prefix, so each app gets the same hash
            // on every run.
            string hash = Convert.ToHexString(global::System.Security.Cryptography.SHA256.HashData(
                global::System.Text.Encoding.UTF8.GetBytes("sluice-demo|" + app.App.Key))).ToLowerInvariant();
            // The file size falls between 4,000,000 and 94,000,000 bytes. It is seeded by key
            // length, so keys of equal length get equal sizes.
            db.SaveFingerprint(new FileFingerprint(app.App.ExePath!, hash,
                4_000_000 + (long)(Noise(app.App.Key.Length, 7) * 90_000_000), nowUtc.AddDays(-20), app.Signer));
            // Contoso's reputation is saved with a different third value and dated to its block
            // time. The other apps are checked ten minutes after the trial start.
            if (app.App == Contoso)
            {
                // On the threat feed, checked when it was blocked.
                db.SaveReputation(hash, 0, 3, 72, nowUtc - BlockedFor);
            }
            else
            {
                db.SaveReputation(hash, 0, 0, 72, nowUtc - TrialUsed + TimeSpan.FromMinutes(10));
            }
        }
        db.InsertDevices(Devices(nowUtc));
        // Timeline entries are sorted by time before they are written, so the log and alerts are
        // stored in chronological order whatever order they were yielded in.
        foreach (var (at, write) in Timeline(nowUtc, version).OrderBy(e => e.at)) write(db, at);
    }

    // How much an app moved during one hour: its daily total from its pattern and day-to-day jitter,
    // spread by the hour-of-day weights and scaled by the part of the hour being written.
    internal static (long down, long up) HourBytes(DemoApp app, int index, long hour, double fraction, DateTime nowUtc)
    {
        // Usage is computed from the hour's start, converted to local time, so weekend and
        // hour-of-day follow the machine's clock.
        var start = SluiceDatabase.HourStartUtc(hour);
        // From BlockedFor before now on, Contoso moves no bytes. Before that it follows the
        // Background pattern.
        if (app.App == Contoso && start >= nowUtc - BlockedFor) return (0, 0);  // nothing while blocked
        var local = start.ToLocalTime();
        bool weekend = local.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        double[] weights = Weights(app.Pattern, weekend);
        // The day index counts local days since 1970. It stays the same for every hour of one
        // local day, so the day-to-day jitter is shared across that day's hours.
        long day = (long)(local.Date - new DateTime(1970, 1, 1)).TotalDays;
        // The jitter factor runs from 0.7 to 1.3. A DailyGigabytes of 2.4 on a weekday Work day
        // with noise 0.5 gives 2.4 × 1 × 1.0 = 2.4 GiB.
        double dayTotal = app.DailyGigabytes * Gb * DayFactor(app.Pattern, weekend) * (0.7 + 0.6 * Noise(day, index));
        // Noise above 0.78 occurs on about 22% of days, and on those days Steam moves four times
        // as much.
        if (app.App == Steam && Noise(day, 97) > 0.78) dayTotal *= 4;     // some days get a game download
        // WorkDay's weights sum to 10.7, so at 09:00 Edge gets 2.4/10.7 ≈ 0.224 GiB, jittered by
        // 0.85 to 1.15 for that hour and multiplied by the hour fraction.
        double bytes = dayTotal * weights[local.Hour] / weights.Sum() * (0.85 + 0.3 * Noise(hour, index + 50)) * fraction;
        // Upload is the UpShare part of the total, and download is the rest, so down plus up
        // equals the truncated total.
        long up = (long)(bytes * app.UpShare);
        return ((long)bytes - up, up);
    }

    // Splits an hour's total across an app's servers by share (last one takes the remainder).
    private static IEnumerable<ConnectionDelta> Split(DemoApp app, long down, long up)
    {
        // Each endpoint's part is computed from the original totals, while the remainders shrink
        // as parts are handed out.
        long downLeft = down, upLeft = up;
        for (int i = 0; i < app.Endpoints.Count; i++)
        {
            var ep = app.Endpoints[i];
            bool last = i == app.Endpoints.Count - 1;
            // With down = 1000 and shares .7, .28, .02: the first gets 700, the second gets
            // floor(280) = 280, and the last gets the remaining 20. The parts therefore always add
            // up to the hour's total.
            long d = last ? downLeft : (long)Math.Floor(down * ep.Share);
            long u = last ? upLeft : (long)Math.Floor(up * ep.Share);
            downLeft -= d; upLeft -= u;
            // An endpoint whose parts are both zero yields no connection.
            if (d + u > 0) yield return new ConnectionDelta(app.App, ep.Address, ep.Port, ep.Protocol, d, u);
        }
    }

    /// <summary>
    /// Work apps drop to a fifth on weekends, Leisure apps rise to 1.6 times, and Background apps
    /// are the same every day.
    /// </summary>
    private static double DayFactor(DemoPattern pattern, bool weekend) => pattern switch
    {
        DemoPattern.Work => weekend ? 0.2 : 1,
        DemoPattern.Leisure => weekend ? 1.6 : 1,
        _ => 1,
    };
    /// <summary>
    /// Any pattern that is neither Work nor Leisure uses the Background weights.
    /// </summary>
    private static double[] Weights(DemoPattern pattern, bool weekend) => pattern switch
    {
        DemoPattern.Work => weekend ? WorkWeekend : WorkDay,
        DemoPattern.Leisure => weekend ? LeisureWeekend : LeisureDay,
        _ => Background,
    };

    // Stable pseudo-random in 0..1 from (a, b), so every seeding run produces identical numbers.
    internal static double Noise(long a, int b)
    {
        // The arithmetic is unchecked, so negative or large inputs wrap around instead of
        // throwing. The result depends only on a and b.
        ulong x = unchecked((ulong)a * 0x9E3779B97F4A7C15UL ^ (ulong)(b + 1) * 0xC2B2AE3D27D4EB4FUL);
        x = (x ^ (x >> 31)) * 0xBF58476D1CE4E5B9UL;
        x = (x ^ (x >> 29)) * 0x94D049BB133111EBUL;
        x ^= x >> 32;
        // The top 53 bits are scaled by 2^-53, giving a value from 0 up to but not including 1.
        return (x >> 11) * (1.0 / (1UL << 53));
    }

    // An activity log entry for the timeline.
    internal static Action<SluiceDatabase, DateTime> LogEntry(string kind, string message, AppIdentity? app = null) =>
        (db, at) => db.AddActivity(new ActivityEntry(at, kind, app?.Key, app?.DisplayName, message));

    // An alert for the timeline, also logged as activity; a read alert marks the earlier ones read too.
    internal static Action<SluiceDatabase, DateTime> AlertEntry(AlertType type, string title, string detail, AppIdentity? app = null, bool read = true) =>
        (db, at) =>
        {
            // The alert id is passed as 0, and its read flag comes from the caller.
            db.AddAlert(new Alert(0, at, type, title, detail, app?.Key, read));
            if (read) db.MarkAlertsRead();
            // The activity copy joins title and detail, and leaves the app display name empty.
            db.AddActivity(new ActivityEntry(at, "Alert", app?.Key, null, title + " - " + detail));
        };

    // (when it happened, what it writes), ordered by time when seeded.
    private static IEnumerable<(DateTime at, Action<SluiceDatabase, DateTime> write)> Timeline(DateTime nowUtc, string version)
    {
        // The timeline starts at the trial start, 49 hours ago. The setup steps follow it within
        // minutes, and the later events are counted back from now.
        var start = nowUtc - TrialUsed;
        var ladder = Ladder;
        // The trial end date is printed in the current culture, converted to local time.
        var trialEnds = (start + SluiceTrial.Length).ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture);
        yield return (start, LogEntry("Sluice", $"Sluice {version} started."));
        yield return (start.AddMinutes(1), LogEntry("Licence", $"Free trial: 14 days left (ends {trialEnds}). Everything works until then."));
        yield return (start.AddMinutes(4), LogEntry("Settings", $"Link speed set to {DownloadMbps:0} Mbps down, {UploadMbps:0} Mbps up."));
        yield return (start.AddMinutes(9), LogEntry("Settings", "Group \"Downloaders\" created: Steam, Epic Games Launcher, Battle.net."));
        // Limit texts come from the same ladder as the settings, using step 6 for the Downloaders
        // group and step 5 for OneDrive below, the steps CreateSettings assigns.
        yield return (start.AddMinutes(10), LogEntry("Settings", $"Group \"Downloaders\" limited to {ladder.Describe(6)}."));
        yield return (start.AddMinutes(14), LogEntry("Rule", "Rule \"Work hours\" added."));
        yield return (start.AddMinutes(16), LogEntry("Rule", "Rule \"Teams calls first\" added."));
        yield return (start.AddMinutes(18), LogEntry("Rule", "Rule \"Monthly data cap\" added."));
        yield return (start.AddMinutes(21), LogEntry("Settings", "Prioritised: Microsoft Teams, Zoom."));
        yield return (start.AddMinutes(25), LogEntry("Firewall", "Firewall: Ask to connect is on."));
        yield return (start.AddMinutes(27), LogEntry("Firewall", "Profile \"Office\" saved."));
        yield return (start.AddMinutes(33), LogEntry("Limit", $"Microsoft OneDrive limited to {ladder.Describe(5)}.", OneDrive));
        // The alert detail is the launcher's path.
        yield return (nowUtc - TimeSpan.FromHours(44), AlertEntry(AlertType.NewApp, "Epic Games Launcher used the network for the first time", Epic.ExePath!, Epic, read: true));
        // The threat-feed hit a few minutes before the block it led to.
        yield return (nowUtc - BlockedFor - TimeSpan.FromMinutes(2), AlertEntry(AlertType.ThreatHost, "Contoso Updater contacted a known malware server", "203.0.113.66 port 8080 is on abuse.ch's botnet command-and-control list.", Contoso));
        // The block entry follows two minutes after the threat alert, and matches the time from
        // which HourBytes stops Contoso's traffic.
        yield return (nowUtc - BlockedFor, LogEntry("Firewall", "Contoso Updater blocked in Windows Firewall (stays blocked when Sluice isn't running).", Contoso));
        yield return (nowUtc.AddHours(-20), AlertEntry(AlertType.DnsChanged, "DNS servers changed", "Name lookups now go to 192.168.1.1, 1.1.1.1. If you didn't change this, something else did (malware often does).", null));
        yield return (nowUtc.AddHours(-19), LogEntry("Limit", "Spotify set to Unlimited.", Spotify));
        yield return (nowUtc.AddHours(-9), AlertEntry(AlertType.AppChanged, "Microsoft Teams changed", $"{Teams.ExePath} is a different file than last time (an update, or a replacement). Same publisher: Microsoft Corporation.", Teams, read: true));
        // This alert is left unread. Its address and vendor match the tablet in Devices, and its
        // time matches the remote summary alert.
        yield return (nowUtc.AddHours(-3), AlertEntry(AlertType.NewDevice, "Galaxy-Tab-S9 joined your network", "192.168.1.57 · 02:1A:7C:3E:00:57 · Samsung Electronics Co., Ltd.", null, read: false));
        yield return (nowUtc.AddHours(-2), LogEntry("Rule", "Rule \"Work hours\" turned on."));
        // The newest alert is also unread, so the screenshots show two unread alerts.
        yield return (nowUtc.AddMinutes(-40), AlertEntry(AlertType.Bandwidth, "Microsoft Edge is using a lot of bandwidth", "9.6 MB/s down and 140 KB/s up for over 10 seconds.", Edge, read: false));
    }
}
