/*
 * Holds every stored preference as settable properties with their defaults in initialisers, so
 * when System.Text.Json fills the object from a document that lacks a property, that default stays
 * in place. A few helpers read the lists by app key: the incognito and priority lookups, the
 * link-based limit ladder, and EffectiveLimits, which merges per-app ceilings with the ceilings
 * rules supply into the table the driver gets. Secrets are not kept as text on the object. Protect
 * turns them into base64 of DPAPI output for the current Windows user, and VirusTotalKey or
 * Unprotect turn them back, giving null for anything unreadable.
 */
using System.Security.Cryptography;
using System.Text;
using Sluice.Core.Alerts;
using Sluice.Core.Firewall;
using Sluice.Core.Limits;
using Sluice.Core.Remote;
using Sluice.Core.Rules;
using Sluice.Core.Traffic;

namespace Sluice.Core.Settings;

/// <summary>Everything Sluice remembers between runs, as one JSON document.</summary>
public sealed class SluiceSettings
{
    public bool LimitsEnabled { get; set; } = true;

    /// <summary>The usual ceiling for each app, as set from the dashboard.</summary>
    public List<AppLimitSetting> Limits { get; set; } = new();

    /// <summary>The in-between ceiling for apps with neither a usual ceiling nor a rule.</summary>
    public int AllAppsStep { get; set; } = LimitSteps.Unlimited;
    /// <summary>
    /// Both link speeds default to 0 and are the only inputs Ladder passes to LimitLadder.ForLink.
    /// </summary>
    public double DownloadLinkMbps { get; set; }
    public double UploadLinkMbps { get; set; }

    /// <summary>Priority apps.</summary>
    public List<AppRef> PriorityApps { get; set; } = new();
    /// <summary>
    /// Here and below, enum properties without an initialiser start at the enum's zero member.
    /// </summary>
    public PriorityStrength PriorityStrength { get; set; } = PriorityStrength.Balanced;

    public List<AppGroup> Groups { get; set; } = new();
    public List<RuleSetting> Rules { get; set; } = new();
    public List<AppRef> BlockedApps { get; set; } = new();
    public List<AppRef> AllowedApps { get; set; } = new();

    public List<SluiceProfile> Profiles { get; set; } = new();
    public FirewallMode FirewallMode { get; set; }

    /// <summary>The profile whose rules the engine is running, if one is activated.</summary>
    public Guid? ActiveProfileId { get; set; }
    public AlertSettings Alerts { get; set; } = new();
    public bool ThreatListEnabled { get; set; } = true;
    public List<AppRef> IncognitoApps { get; set; } = new();

    /// <summary>When true, every app counts as incognito.</summary>
    public bool IncognitoAll { get; set; }

    /// <summary>
    /// IncognitoAll short-circuits the list scan. Otherwise an app matches only on an exact,
    /// case-sensitive Key.
    /// </summary>
    public bool IsIncognito(string appKey)
        => IncognitoAll || IncognitoApps.Any(a => a.Key == appKey);

    /// <summary>The VirusTotal key, protected with DPAPI.</summary>
    public string? VirusTotalKeyProtected { get; set; }

    public bool MiniViewerVisible { get; set; }
    public bool WidgetVisible { get; set; }
    /// <summary>
    /// 85 is the Light level in WidgetOpacityLevels.
    /// </summary>
    public int WidgetOpacity { get; set; } = 85;
    public bool WidgetStayOnTop { get; set; } = true;
    public WidgetStyle WidgetStyle { get; set; }
    public bool WidgetLocked { get; set; }
    /// <summary>
    /// These stay null until a position is stored, which keeps "no position" distinct from 0.
    /// </summary>
    public int? WidgetX { get; set; }
    public int? WidgetY { get; set; }

    /// <summary>Whether the widget's two numbers sit on their own card.</summary>
    public WidgetCardStyle WidgetCard { get; set; }
    /// <summary>The card's colour, as #RRGGBB.</summary>
    public string? WidgetCardColor { get; set; }
    /// <summary>The two numbers' text colour, as #RRGGBB.</summary>
    public string? WidgetTextColor { get; set; }
    /// <summary>The busy rate's colour, as #RRGGBB.</summary>
    public string? WidgetHighlightColor { get; set; }

    public ThemeChoice Theme { get; set; }
    public HeaderStyle HeaderStyle { get; set; }

    /// <summary>The panel's fill when it is set by hand.</summary>
    public string? HeaderColor { get; set; }
    public string Accent { get; set; } = "Teal";

    public RateUnit RateUnit { get; set; }

    /// <summary>Hides the activity bars, for those who find the flood of colour too much.</summary>
    public bool CompactRows { get; set; }

    public int FlyoutAppCount { get; set; } = 10;
    public FlyoutSort FlyoutSort { get; set; }
    public FlyoutBackground FlyoutBackground { get; set; }
    public TrayIconStyle TrayIconStyle { get; set; }
    public List<AppRef> HiddenApps { get; set; } = new();

    /// <summary>Keep the menu window open instead of dismissing it on click away.</summary>
    public bool FlyoutPinned { get; set; }

    /// <summary>Whether the dashboard's apps list is closed away to a narrow strip.</summary>
    public bool DashboardPaneCollapsed { get; set; }

    public TraySpeedSize TraySpeedSize { get; set; }

    // Remote viewing and control of other machines that run Sluice.

    /// <summary>Accept viewing of this computer from other Sluice installations on the network.</summary>
    public bool RemoteAgentEnabled { get; set; }
    /// <summary>
    /// This is the same default as RemotePc.Port, so a peer left on defaults can be reached without
    /// changing either.
    /// </summary>
    public int RemoteAgentPort { get; set; } = RemoteAgent.DefaultPort;

    /// <summary>The token others must present. Kept protected on the machine.</summary>
    public string? RemoteTokenProtected { get; set; }

    /// <summary>The other computers this one can view and control here, and the tokens to reach them.</summary>
    public List<RemotePc> RemotePcs { get; set; } = new();

    /// <summary>
    /// Returns null both when no key is stored and when base64 decoding or unprotecting throws, as
    /// for a value protected under another Windows account, so callers cannot tell the two apart.
    /// </summary>
    public string? VirusTotalKey()
    {
        if (string.IsNullOrEmpty(VirusTotalKeyProtected)) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(VirusTotalKeyProtected), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Blank or whitespace input stores null and so clears the key. Other input is trimmed first,
    /// so "  abc " reads back as "abc".
    /// </summary>
    public void SetVirusTotalKey(string? key) => VirusTotalKeyProtected = Protect(key);

    // A secret, protected the same way the VirusTotal key is, tied to this Windows account.

    /// <summary>Protects a secret for this Windows account. Empty means no secret.</summary>
    public static string? Protect(string? secret)
        => string.IsNullOrWhiteSpace(secret)
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret.Trim()), null, DataProtectionScope.CurrentUser));

    /// <summary>Reads back a secret protected above. Null if it is absent or no longer readable.</summary>
    public static string? Unprotect(string? protectedSecret)
    {
        // Protect never produces an empty string, so empty is read the same as null.
        if (string.IsNullOrEmpty(protectedSecret)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception) { return null; }
    }

    public bool IsPriority(string appKey) => PriorityApps.Any(a => a.Key == appKey);

    public LimitLadder Ladder() => LimitLadder.ForLink(DownloadLinkMbps, UploadLinkMbps);

    /// <summary>
    /// The whole limit table the driver enforces: the merge of <see cref="Limits"/> and the rules'
    /// ceilings, keeping the lower step where both set one, and only those that actually limit.
    /// </summary>
    public List<AppLimitSetting> EffectiveLimits(IReadOnlyDictionary<string, RuleLimit> ruleLimits)
    {
        // Entries are copied so that lowering Step below leaves the stored Limits untouched. Two
        // Limits with the same Key make ToDictionary throw.
        var byKey = Limits.Select(l => new AppLimitSetting
        {
            Key = l.Key,
            ExePath = l.ExePath,
            DisplayName = l.DisplayName,
            Step = l.Step,
        }).ToDictionary(l => l.Key);

        foreach (var (key, rule) in ruleLimits)
        {
            // Where both set a step, the smaller wins: a usual step of 6 and a rule step of 4 give
            // 4. A rule for an app with no usual ceiling adds an entry with the rule's path and
            // name.
            if (byKey.TryGetValue(key, out var existing)) existing.Step = Math.Min(existing.Step, rule.Step);
            else byKey[key] = new AppLimitSetting
            {
                Key = key,
                ExePath = rule.ExePath,
                DisplayName = rule.DisplayName,
                Step = rule.Step,
            };
        }

        // Filtering comes after the merge, so a usual step that LimitSteps.IsLimited rejects can
        // still appear when the merged step passes.
        return byKey.Values.Where(l => LimitSteps.IsLimited(l.Step)).ToList();
    }
}

/// <summary>
/// An entry in RemotePcs. Its Port defaults to the same value as RemoteAgentPort.
/// </summary>
public sealed class RemotePc
{
    /// <summary>
    /// The initialiser runs for every new instance, including ones built during deserialisation,
    /// where a stored Id then replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; } = RemoteAgent.DefaultPort;

    /// <summary>The other machine's agent token, protected with DPAPI on this machine.</summary>
    public string? TokenProtected { get; set; }
}
