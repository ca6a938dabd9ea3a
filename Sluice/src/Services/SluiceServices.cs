/*
 * The app's composition root. Start builds the engine's parts once, from the settings: the database
 * and its journal, the traffic source, the limit and firewall controllers (or, in demo mode, their
 * stand-ins), the alert centre and its watchers, the rules, the threat and reputation checks, the
 * PC source, the licence holder, the remote agent, the widget and the popup window. One timer then
 * samples the traffic every second into the journal, the watchers, the rules and the limits, the
 * flyout's view model and the widget, whose sample also redraws the tray icon. Anything raised on
 * another thread is marshalled onto the UI thread before it touches a window; a fault of the
 * monitor, the limiters or the firewall shows in the flyout, and the profile bound to the network
 * Windows connects to is switched to. When access ends, limits, rules, the firewall's gate and
 * remote sharing switch off; monitoring goes on. Exit puts every part down and ends the app.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Sluice.Core;
using Sluice.Core.Alerts;
using Sluice.Core.Demo;
using Sluice.Core.Firewall;
using Sluice.Core.Licensing;
using Sluice.Core.Limits;
using Sluice.Core.Os;
using Sluice.Core.Remote;
using Sluice.Core.Rules;
using Sluice.Core.Security;
using Sluice.Core.Settings;
using Sluice.Core.Storage;
using Sluice.Core.Traffic;
using Sluice.Pages;
using Sluice.ViewModels;
using Sluice.Widget;
using SelroNix.Ui;

namespace Sluice.Services;

public static class SluiceServices
{
    /// <summary>The maker's site: licence server, update feed and prices. SELRONIX_SITE points it elsewhere, such as at the stand-in.</summary>
    public static string Site { get; } =
        Environment.GetEnvironmentVariable("SELRONIX_SITE") is { Length: > 0 } site ? site : Updates.Site;

    public static bool IsDemo => DemoMode.IsOn;

    /// <summary>Where settings, history and the licence key are kept; null in demo mode, which saves nothing.</summary>
    public static string? DataFolder { get; private set; }

    public static SluiceSettings Settings { get; private set; } = null!;

    /// <summary>Saves the settings and redraws what shows them.</summary>
    public static Action SettingsChanged { get; } = OnSettingsChanged;

    public static SluiceDatabase Database { get; private set; } = null!;
    public static TrafficLog Log { get; private set; } = null!;
    public static MainViewModel ViewModel { get; private set; } = null!;
    public static WidgetWindow Widget { get; private set; } = null!;
    public static LicenceHolder License { get; private set; } = null!;
    public static IPcSource Pc { get; private set; } = null!;
    public static RuleRunner Rules { get; private set; } = null!;
    public static IFirewallController Firewall { get; private set; } = null!;

    /// <summary>Null in demo mode, where nothing is looked up outside.</summary>
    public static ThreatIntel? Threats { get; private set; }
    public static ReputationService? Reputation { get; private set; }

    /// <summary>A dashboard page asked for by its tag, from the tray, the widget or a popup.</summary>
    internal static event Action<string>? DashboardRequested;

    /// <summary>Raised when Exit starts, so the app closes its windows for good.</summary>
    internal static event Action? Exiting;

    private static SettingsStore _store = null!;
    private static ITrafficSource _traffic = null!;
    private static ILimitController _limits = null!;
    private static AlertCenter _alerts = null!;
    private static BandwidthWatcher _bandwidth = null!;
    private static AppWatcher? _apps;
    private static SystemWatcher? _system;
    private static PrivacyWatcher? _privacy;
    private static RemoteAgent? _agent;
    private static string? _agentError;
    private static bool _portOpen;
    private static PopupWindow _popups = null!;
    private static DispatcherQueue _ui = null!;
    private static DispatcherQueueTimer _timer = null!;
    private static IReadOnlyList<AppRate> _rates = [];
    private static readonly List<(double Down, double Up)> _history = [];
    private static string _limitsApplied = "";
    private static string? _networks;
    private static readonly Dictionary<string, string?> _faults = [];
    private static bool? _access;
    private static DateTime _lastSample, _noticeAt, _lastFlush, _lastHour, _lastDay, _lastScan;

    public static void Start()
    {
        _ui = DispatcherQueue.GetForCurrentThread();
        var now = DateTime.UtcNow;
        var version = Updates.Display(Updates.CurrentVersion);
        if (IsDemo)
        {
            _store = SettingsStore.InMemory(DemoData.CreateSettings(DateTime.Now));
            Database = SluiceDatabase.InMemory();
            DemoData.Seed(Database, now, version);
            Pc = new DemoPc(version);
        }
        else
        {
            DataFolder = Path.GetDirectoryName(SluiceDatabase.DefaultPath);
            _store = new SettingsStore(SettingsStore.DefaultPath);
            Database = new SluiceDatabase(SluiceDatabase.DefaultPath);
            Pc = LivePc.Instance;
        }
        Settings = _store.Load();
        RateFormat.Unit = Settings.RateUnit;
        Theming.Init(Settings);
        Log = new TrafficLog(Database, Settings.IsIncognito);

        if (IsDemo)
        {
            var demo = new DemoNetwork(() => Settings.BlockedApps.Select(a => a.Key));
            (_traffic, _limits, Firewall) = (demo, demo, new DemoFirewall());
        }
        else
        {
            var resolver = new ProcessResolver();
            _traffic = new LiveTrafficSource(resolver);
            _limits = new LimitController(new WmiQosPolicyStore(), resolver);
            Firewall = new WindowsFirewall(resolver, new WindowsFirewallStore());
        }
        _traffic.Start();
        Firewall.ConnectionRequested += request => _ui.TryEnqueue(() => Ask(request));
        Firewall.StatusChanged += () => _ui.TryEnqueue(() => Report("firewall", Firewall.Error));
        _limits.StatusChanged += () => _ui.TryEnqueue(() => Report("limits", _limits.DownloadError ?? _limits.UploadError));

        _alerts = new AlertCenter(Database, Log, () => Settings.Alerts);
        _alerts.Raised += alert => _ui.TryEnqueue(() => OnAlert(alert));
        _bandwidth = new BandwidthWatcher(_alerts);
        Rules = new RuleRunner(Log, Pc.RunningExeNames);
        Rules.RuleStarted += OnRuleStarted;
        if (!IsDemo)
        {
            _apps = new AppWatcher(Database, _alerts);
            _system = new SystemWatcher(_alerts);
            _privacy = new PrivacyWatcher(_alerts, Database);
            Threats = new ThreatIntel(_alerts);
            Threats.BadHostContacted += (app, remote) => _ui.TryEnqueue(() => OfferBlock(app, remote));
            Reputation = new ReputationService(Database, _alerts, Settings.VirusTotalKey);
            _apps.Fingerprinted += (app, print) => Reputation.Check(app, print.Sha256);
        }

        License = IsDemo
            ? new LicenceHolder(DemoData.CreateTrial(now), DemoMode.Folder, null)
            : new LicenceHolder(new SluiceTrial(), DataFolder!, Path.Combine(DataFolder!, "licence.key"));
        License.Changed += () => _ui.TryEnqueue(OnAccessChanged);

        ViewModel = new MainViewModel(Settings, Save);
        ViewModel.SettingChanged += message =>
        {
            (ViewModel.Notice, _noticeAt) = (message, DateTime.UtcNow);
            Log.Log(LogKind.Settings, message);
        };
        ViewModel.RowLimitChanged += row => Log.Log(LogKind.Limit,
            row.IsLimited ? $"{row.DisplayName} limited to {row.LimitText}." : $"{row.DisplayName} is unlimited again.", row.Key);
        ViewModel.RowLimitChanged += _ => ApplyLimits();
        ViewModel.GroupLimitChanged += _ => ApplyLimits();
        ViewModel.AllAppsChanged += () => ApplyLimits();
        ViewModel.UnreadAlerts = Database.UnreadAlerts();

        Widget = new WidgetWindow();
        _popups = new PopupWindow();
        OnAccessChanged();

        _timer = _ui.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Tick();
    }

    public static void OpenDashboard(string tag) => DashboardRequested?.Invoke(tag);

    /// <summary>The rates of the last sample, every app still listed.</summary>
    public static IReadOnlyList<AppRate> LatestRates() => _rates;

    /// <summary>What priority mode is doing now; paused while limits are off or access has ended.</summary>
    public static PriorityStatus Priority() => PriorityPlanner.Plan(Settings.PriorityApps, Rules.RunningExeNamesNow,
        Settings.Ladder(), Settings.PriorityStrength, Settings.LimitsEnabled && License.HasAccess);

    private static void Save() => _store.Save(Settings);

    private static void OnSettingsChanged()
    {
        Save();
        RateFormat.Unit = Settings.RateUnit;
        ViewModel.RefreshDisplay();
        ViewModel.RaiseHiddenApps();
        if (Settings.ThreatListEnabled && Threats is { Count: 0 }) _ = Threats.RefreshAsync();
        ApplyLimits();
    }

    private static void Tick()
    {
        var now = DateTime.UtcNow;
        var elapsed = _lastSample == default ? 1 : (now - _lastSample).TotalSeconds;
        _lastSample = now;
        _rates = _traffic.Sample(elapsed, now);
        var connections = _traffic.Connections.Drain(_traffic.Resolve);
        Log.Record(_rates, now);
        Log.Record(connections, now);
        if (Settings.ThreatListEnabled) Threats?.Check(connections);
        _apps?.Check(_rates.Select(r => r.App));
        _bandwidth.Check(_rates, now);
        Rules.Evaluate(Settings.Rules, _rates.Select(r => r.App), now);

        var ruleLimits = ApplyLimits();
        var top = TopApps.Select(_rates,
            key => Settings.Limits.Any(l => l.Key == key && LimitSteps.IsLimited(l.Step)),
            FlyoutAppCounts.Clamp(Settings.FlyoutAppCount), Settings.FlyoutSort,
            key => Settings.HiddenApps.Any(a => a.Key == key));
        ViewModel.Update(top, !ViewModel.IsInteracting, ruleLimits, _rates, Settings.Groups);
        var (down, up) = (_rates.Sum(r => r.DownBytesPerSecond), _rates.Sum(r => r.UpBytesPerSecond));
        ViewModel.Totals = $"↓ {RateFormat.Format(down)}   ↑ {RateFormat.Format(up)}";
        Report("traffic", _traffic.Error);
        if (ViewModel.HasNotice && now - _noticeAt > TimeSpan.FromSeconds(5)) ViewModel.Notice = null;
        Widget.Update(SampleOf(down, up));
        Housekeeping(now);
    }

    /// <summary>
    /// Hands the limit controller the table in force: the sliders, the rules and the All apps step
    /// (which leaves priority apps alone), the priority share and the groups. It is applied only
    /// when it differs from the last one. Returns the rule limits the flyout's rows name.
    /// </summary>
    private static IReadOnlyDictionary<string, RuleLimit> ApplyLimits()
    {
        var access = License.HasAccess;
        var ruleLimits = RuleEngine.WithAllApps(access ? Rules.Limits : new Dictionary<string, RuleLimit>(),
            _rates.Select(r => r.App).Where(a => !Settings.IsPriority(a.Key)), Settings.AllAppsStep);
        var effective = Settings.EffectiveLimits(ruleLimits);
        var enabled = Settings.LimitsEnabled && access;
        var share = Priority().Share;
        var ladder = Settings.Ladder();
        var signature = $"{enabled}|{string.Join(",", effective.OrderBy(l => l.Key).Select(l => $"{l.Key}={l.Step}"))}|{share?.Signature}|" +
            string.Join(",", Settings.Groups.Select(g => $"{g.Id}={g.Step}:{string.Join("+", g.Apps.Select(a => a.Key))}")) +
            $"|{ladder.DownLinkBytesPerSecond}/{ladder.UpLinkBytesPerSecond}";
        if (signature != _limitsApplied)
        {
            _limitsApplied = signature;
            _limits.Apply(enabled, effective, ladder, share, Settings.Groups);
        }
        return ruleLimits;
    }

    /// <summary>A new fault of the traffic monitor, the limiters or the firewall shows in the flyout and goes to the activity log.</summary>
    private static void Report(string source, string? error)
    {
        // Each source keeps its own last fault, so one that clears doesn't make another's report again.
        if (_faults.GetValueOrDefault(source) == error) return;
        _faults[source] = error;
        if (error is null) return;
        (ViewModel.Notice, _noticeAt) = (error, DateTime.UtcNow);
        Log.Log(LogKind.Error, error);
    }

    /// <summary>A profile bound to a network that Windows has just connected to is switched to.</summary>
    private static void FollowNetwork()
    {
        var names = Pc.NetworkNames();
        var signature = string.Join("|", names);
        if (signature == _networks) return;
        _networks = signature;
        if (Settings.Profiles.FirstOrDefault(p => p.NetworkNames.Any(names.Contains)) is { } profile && profile.Id != Settings.ActiveProfileId)
            SwitchProfile(profile);
    }

    internal static void SwitchProfile(SluiceProfile profile)
    {
        Settings.ActiveProfileId = profile.Id;
        Settings.FirewallMode = profile.FirewallMode;
        FirewallActions.ApplyMode();
        Log.Log(LogKind.Firewall, $"Switched to the {profile.Name} profile.");
        SettingsChanged();
    }

    /// <summary>One widget reading: the totals, the last minute, the busiest apps, and the line (or the recent peak) as the scale.</summary>
    private static WidgetSample SampleOf(double down, double up)
    {
        _history.Add((down, up));
        if (_history.Count > 60) _history.RemoveAt(0);
        var ladder = Ui.Ladder;
        var top = _rates.OrderByDescending(r => r.TotalBytesPerSecond).Take(5)
            .Select(r => (r.App.DisplayName, r.DownBytesPerSecond, r.UpBytesPerSecond)).ToList();
        return new WidgetSample(down, up, _history.ToList(), top,
            ladder.HasLink ? ladder.DownLinkBytesPerSecond : Math.Max(1 << 20, _history.Max(h => h.Down)),
            ladder.HasLink ? ladder.UpLinkBytesPerSecond : Math.Max(1 << 20, _history.Max(h => h.Up)));
    }

    /// <summary>The journal every minute, the trial every hour, a device scan every 15 minutes, and the daily jobs.</summary>
    private static void Housekeeping(DateTime now)
    {
        if (now - _lastFlush >= TimeSpan.FromMinutes(1))
        {
            _lastFlush = now;
            Log.Flush(now);
            FollowNetwork();
        }
        if (now - _lastHour >= TimeSpan.FromHours(1))
        {
            _lastHour = now;
            License.Refresh();
        }
        if (now - _lastScan >= TimeSpan.FromMinutes(15))
        {
            _lastScan = now;
            _ = ScanDevices();
        }
        if (now - _lastDay >= TimeSpan.FromDays(1))
        {
            _lastDay = now;
            Database.Prune(now);
            if (Settings.ThreatListEnabled) _ = Threats?.RefreshAsync();
            _ = License.CheckAsync();
            _ = OfferUpdateAsync();
        }
    }

    /// <summary>Scans the local network, stores what answered and alerts on each new device; the first scan is the baseline.</summary>
    public static async Task ScanDevices()
    {
        var baseline = Database.Devices().Count == 0;
        var devices = await Pc.ScanDevicesAsync();
        var added = Database.UpsertDevices(devices, DateTime.UtcNow);
        if (baseline) return;
        foreach (var d in devices.Where(d => added.Contains(d.Mac)))
            _alerts.Raise(AlertType.NewDevice, $"{d.Name ?? d.Vendor ?? d.Ip} joined your network",
                $"{d.Ip} · {d.Mac}" + (d.Vendor is null ? "" : " · " + d.Vendor), evidence: d.Mac);
    }

    /// <summary>Registration just went through: the trial starts now.</summary>
    public static void Registered()
    {
        Log.Log(LogKind.Licence, "Registered: the free trial has started.");
        License.Refresh();
    }

    /// <summary>Limits follow through ApplyLimits; the firewall's gate and remote sharing are set again when access changes.</summary>
    private static void OnAccessChanged()
    {
        if (_access == License.HasAccess) return;
        if (_access is not null)
            Log.Log(LogKind.Licence, License.HasAccess
                ? "Sluice is unlocked: limits, rules, the firewall and remote sharing are on."
                : "The trial or licence has ended: limits, rules, the firewall and remote sharing are off.");
        _access = License.HasAccess;
        ApplyLimits();
        FirewallActions.ApplyMode();
        RestartAgent();
    }

    // ---- Remote sharing ----------------

    /// <summary>Switches sharing this PC on or off at a port, with a new access token when asked.</summary>
    public static void SetRemoteAgent(bool enabled, int port, bool newToken)
    {
        Settings.RemoteAgentEnabled = enabled;
        Settings.RemoteAgentPort = port;
        if (newToken || (enabled && SluiceSettings.Unprotect(Settings.RemoteTokenProtected) is null))
            Settings.RemoteTokenProtected = SluiceSettings.Protect(RemoteAgent.NewToken());
        Save();
        Log.Log(LogKind.Settings, !enabled ? "This PC is no longer shared."
            : newToken ? "This PC's access token was replaced." : $"This PC is shared on port {port}.");
        RestartAgent();
    }

    public static string RemoteStatus() =>
        !Settings.RemoteAgentEnabled ? "Sharing is off."
        : !License.HasAccess ? "Sharing is off until Sluice is licensed."
        : IsDemo ? $"Shared on port {Settings.RemoteAgentPort} (demo mode: nothing is opened)."
        : _agent is null ? "Sharing couldn't start: " + _agentError
        : $"Shared on port {Settings.RemoteAgentPort}.";

    private static void RestartAgent()
    {
        _agent?.Dispose();
        _agent = null;
        if (_portOpen) Firewall.CloseRemotePort();
        _portOpen = false;
        if (!Settings.RemoteAgentEnabled || !License.HasAccess || IsDemo) return;
        try
        {
            _agent = new RemoteAgent(Settings.RemoteAgentPort, SluiceSettings.Unprotect(Settings.RemoteTokenProtected) ?? "", Summary);
            Firewall.OpenRemotePort(Settings.RemoteAgentPort);
            _portOpen = true;
        }
        catch (Exception ex) { _agentError = ex.Message; }
    }

    /// <summary>This PC's state as another PC sees it. Called on the agent's thread.</summary>
    private static RemoteSummary Summary()
    {
        var rates = _rates;
        var now = DateTime.UtcNow;
        return new RemoteSummary(Pc.MachineName, Updates.Display(Updates.CurrentVersion), now,
            rates.Sum(r => r.DownBytesPerSecond), rates.Sum(r => r.UpBytesPerSecond), License.HasAccess,
            Settings.LimitsEnabled, Settings.FirewallMode.ToString(), Database.UnreadAlerts(),
            rates.OrderByDescending(r => r.TotalBytesPerSecond).Take(5)
                .Select(r => new RemoteApp(r.App.DisplayName, r.DownBytesPerSecond, r.UpBytesPerSecond)).ToList(),
            Database.Alerts(now.AddDays(-1), limit: 5).Select(a => new RemoteAlert(a.Title, a.Type.ToString(), a.AtUtc)).ToList());
    }

    // ---- Popups ----------------

    private static void OnAlert(Alert alert)
    {
        ViewModel.UnreadAlerts = Database.UnreadAlerts();
        // A known-bad host gets its own popup, with the offer to block (OfferBlock).
        if (!Settings.Alerts.Popups || alert.Type == AlertType.ThreatHost) return;
        var exe = alert.AppKey is { } key ? Database.KnownApps().FirstOrDefault(a => a.Key == key)?.ExePath : null;
        _popups.Enqueue(new Popup(alert.Title, alert.Detail, AlertTypes.Label(alert.Type), AlertItem.GlyphFor(alert.Type), exe,
            [("Open alerts", () => OpenDashboard("alerts"), false)], TimeSpan.FromSeconds(10)));
    }

    private static void OfferBlock(AppIdentity app, string remote) =>
        _popups.Enqueue(new Popup($"{app.DisplayName} contacted a known malware server",
            $"{remote} is on abuse.ch's botnet list. Block {app.DisplayName}?", null, Glyphs.Shield, app.ExePath,
            [("Block", () => FirewallActions.Block(Ref(app)), true), ("Not now", () => { }, false)]));

    /// <summary>The ask-to-connect question: the connection is held until Allow, Block or Not now.</summary>
    private static void Ask(ConnectionRequest request)
    {
        var app = request.App;
        _popups.Enqueue(new Popup($"{app.DisplayName} wants to connect", $"To {request.Remote} port {request.RemotePort}.",
            app.ExePath, Glyphs.Shield, app.ExePath,
            [("Allow", () => FirewallActions.Allow(Ref(app)), true), ("Block", () => FirewallActions.Block(Ref(app)), false),
             ("Not now", () => Firewall.Dismiss(app.Key), false)],
            TimeSpan.FromMinutes(1), () => Firewall.Dismiss(app.Key)));
    }

    private static void OnRuleStarted(ActiveRule active)
    {
        if (active.Rule.Kind == RuleKind.DataCap)
            _alerts.Raise(AlertType.DataCap, $"\"{active.Rule.Name}\" reached its cap", active.Reason + ".", evidence: active.Rule.Id.ToString());
    }

    private static async Task OfferUpdateAsync()
    {
        await SluiceUpdates.CheckAsync(manual: false);
        if (SluiceUpdates.Found is { } release && Updates.FirstOffer(SluiceUpdates.Slug, release))
            _popups.Enqueue(new Popup($"Sluice {Updates.Display(release.ParsedVersion)} is available",
                "See what's new and install it from the Updates page.", null, "\uE72C", null,
                [("See update", () => OpenDashboard("updates"), true), ("Skip this version", SluiceUpdates.Skip, false)]));
    }

    private static AppRef Ref(AppIdentity app) => new() { Key = app.Key, ExePath = app.ExePath, DisplayName = app.DisplayName };

    /// <summary>Puts every part down: the journal is written, limits and the gate end, and the app exits.</summary>
    public static void Exit()
    {
        _timer.Stop();
        Exiting?.Invoke();
        Log.Flush(DateTime.UtcNow);
        Save();
        _agent?.Dispose();
        if (_portOpen) Firewall.CloseRemotePort();
        foreach (var part in new IDisposable?[] { _apps, _system, _privacy, Reputation, _limits, Firewall, _traffic })
            part?.Dispose();
        Widget.CloseForExit();
        _popups.CloseForExit();
        Database.Dispose();
        Application.Current.Exit();
    }
}
