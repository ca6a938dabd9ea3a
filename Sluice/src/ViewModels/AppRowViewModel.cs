/*
 * Holds one app's flyout row: its name, icon or initials, live rates, usage bar and cap slider,
 * all as change-notifying properties. The owner feeds each sample through Update and the matching
 * rule through SetRule. Moving the slider rounds the value, refreshes the captions and raises
 * StepChanged so the owner can save and apply the new step. Captions read the shared Ui.Ladder, so
 * after the ladder is replaced RefreshLimitLabels must run for them to redraw. Firewall,
 * incognito, priority and group state are read from services on each get, and they only redraw
 * when RefreshFirewall raises them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Sluice.Core.Limits;
using Sluice.Core.Rules;
using Sluice.Core.Traffic;
using Sluice.Services;

namespace Sluice.ViewModels;

public sealed class AppRowViewModel : FlyoutItem
{
    private string _displayName;

    private ImageSource? _icon;

    private double _usage;

    private bool _underGroup;

    private bool _compact;

    /// <summary>
    /// Null when no rule is tighter than the slider; HasRuleNote treats null and empty alike.
    /// </summary>
    private string? _ruleNote;

    private string _rates = "";

    /// <summary>
    /// A double because Step hands it to the slider as one; the constructor replaces this 10 with
    /// the clamped starting step.
    /// </summary>
    private double _step = LimitSteps.Unlimited;

    public AppRowViewModel(AppIdentity app, int step)
    {
        Key = app.Key;
        ExePath = app.ExePath;
        _displayName = app.DisplayName;
        // The starting step is passed through LimitSteps.Clamp before it is stored.
        _step = LimitSteps.Clamp(step);
        // Initials are worked out once, here; a later DisplayName change does not recompute them.
        Initials = InitialsFor(app.DisplayName);
    }

    /// <summary>Executable path, or null when it is not known.</summary>
    public string? ExePath { get; }

    /// <summary>Fallback glyph when no icon could be loaded.</summary>
    public string Initials { get; }

    /// <summary>True when the row belongs to a shared-budget group listed above it.</summary>
    public bool UnderGroup
    {
        get => _underGroup;
        set
        {
            // Set returns false for an unchanged value, so the dependent properties are raised
            // only on a real change.
            if (!Set(ref _underGroup, value))
            {
                return;
            }

            Raise(nameof(RowMargin));
            Raise(nameof(ShowGroupBadge));
        }
    }

    /// <summary>The row insets; members of a group are indented under the group's row.</summary>
    public Thickness RowMargin => _underGroup ? new Thickness(18, 1, 0, 1) : new Thickness(0, 1, 0, 1);

    /// <summary>The executable path in display form, shortened to fit.</summary>
    public string ShortPath => ExePath is { } ? PathFormat.Compact(ExePath, 46) : "";

    /// <summary>True when the process path is known, for the path text and its click.</summary>
    public bool HasExePath => ExePath is not null;

    /// <summary>Compact rows use less padding and a smaller icon, so more apps fit.</summary>
    public bool Compact
    {
        get => _compact;
        set
        {
            if (!Set(ref _compact, value))
            {
                return;
            }

            // Padding, icon size and path text all derive from _compact, so each must be raised
            // with it.
            Raise(nameof(RowPadding));
            Raise(nameof(IconSize));
            Raise(nameof(PathText));
        }
    }

    public Thickness RowPadding => _compact ? new Thickness(12, 3, 12, 0) : new Thickness(12, 8, 12, 4);

    public double IconSize => _compact ? 24 : 32;

    /// <summary>Every row with a known executable path shows it; compact rows show
    /// the file name alone.</summary>
    public bool ShowPath => HasExePath;

    /// <summary>
    /// Compact rows show only the file name (C:\Tools\app.exe gives app.exe), full rows the
    /// shortened path, and an unknown path gives an empty string.
    /// </summary>
    public string PathText => ExePath is null ? "" : _compact ? System.IO.Path.GetFileName(ExePath) : ShortPath;

    public string PathToolTip => $"{ExePath}\nClick to open its folder.";

    /// <summary>Raised when the row's limit changes, so it can be saved and
    /// passed on by the owner.</summary>
    public event Action<AppRowViewModel>? StepChanged;

    public string DisplayName
    {
        get => _displayName;
        set => Set(ref _displayName, value);
    }

    public ImageSource? Icon
    {
        get => _icon;
        set
        {
            if (Set(ref _icon, value))
            {
                Raise(nameof(HasIcon));
            }
        }
    }

    public bool HasIcon => _icon is not null;

    /// <summary>"↓ 410 KB/s   ↑ 22 KB/s" in the app's current rates.</summary>
    public string Rates
    {
        get => _rates;
        set => Set(ref _rates, value);
    }

    /// <summary>Bar width. Against a known line it is the share of the connection
    /// the app is using, down and up combined; until the line is known it is
    /// proportional to the busiest shown app.</summary>
    public double Usage
    {
        get => _usage;
        set => Set(ref _usage, value);
    }

    /// <summary>The slider value, a step index, rounded to a whole step.</summary>
    public double Step
    {
        get => _step;
        set
        {
            // The value is rounded before the comparison: a drag from 4.0 to 4.4 stores 4 and
            // raises nothing, while 4.6 stores 5 and runs the steps below.
            if (!Set(ref _step, Math.Round(value)))
            {
                return;
            }

            // Captions and IsLimited are raised before StepChanged, so the owner's handler already
            // reads the new StepIndex and IsLimited from the row.
            RefreshLimitLabels();
            Raise(nameof(IsLimited));
            StepChanged?.Invoke(this);
        }
    }

    /// <summary>
    /// Truncation is exact here because the setter has already rounded _step to a whole number.
    /// </summary>
    public int StepIndex => (int)_step;

    public bool IsLimited => LimitSteps.IsLimited(StepIndex);

    /// <summary>The limit under the row ("Unlimited", "80 Mbps", "↓ 128 Kbps",
    /// "↓ 40 Mbps ↑ 16 Mbps").</summary>
    public string LimitText => UpLimitText is null
        ? Ui.Ladder.Label(StepIndex)
        : "↓ " + Ui.Ladder.Label(StepIndex);

    /// <summary>What the upload end of the step is held to, when it is a different
    /// figure, for the row to carry the limit both ways.</summary>
    public string? UpLimitText => Ui.Ladder.UpLabel(StepIndex) is { } up ? "↑ " + up : null;

    /// <summary>True when the step differs from the download rate, so the row shows
    /// the upload limit as well.</summary>
    public bool HasUpLimitText => UpLimitText is not null;

    /// <summary>The rule that holds the app tighter than its slider, named for the row.</summary>
    public string? RuleNote
    {
        get => _ruleNote;
        private set
        {
            if (Set(ref _ruleNote, value))
            {
                Raise(nameof(HasRuleNote));
            }
        }
    }

    public bool HasRuleNote => !string.IsNullOrEmpty(_ruleNote);

    /// <summary>
    /// Names the rule limiting the app when it is tighter than the slider, so the
    /// row can say why the app is held harder than it shows.
    /// </summary>
    internal void SetRule(RuleLimit? rule)
        => RuleNote = rule is { Step: var step } && step < StepIndex
            ? $"{rule.RuleName}: {Ui.Ladder.Label(step)}"
            : null;

    /// <summary>The limit captions alone, for when the ladder itself changes.</summary>
    public void RefreshLimitLabels()
    {
        Raise(nameof(LimitText));
        Raise(nameof(UpLimitText));
        Raise(nameof(HasUpLimitText));
    }

    /// <summary>Takes a sample's rates. <paramref name="busiest"/> is the largest
    /// app among the shown rows, against which the rest are compared when the
    /// line speed is not known.</summary>
    public void Update(AppRate rate, double busiest, LimitLadder ladder)
    {
        // The name is refreshed with every sample. Without a known line, the bar is a rounded
        // percentage of the busiest app: 125 B/s against a busiest 500 gives 25, and a busiest of
        // 0 gives 0 rather than dividing by zero.
        DisplayName = rate.App.DisplayName;
        // Rates that FlyoutLayout.IsQuiet judges quiet show "No traffic" instead of two figures.
        Rates = FlyoutLayout.IsQuiet(rate)
            ? "No traffic"
            : $"↓ {RateFormat.Format(rate.DownBytesPerSecond)}   ↑ {RateFormat.Format(rate.UpBytesPerSecond)}";

        // With a known line the bar is the app's share of the link; without one
        // the bar ranks the shown apps among themselves.
        Usage = ladder.HasLink
            ? ladder.LinkShare(rate.DownBytesPerSecond, rate.UpBytesPerSecond)
            : busiest <= 0
                ? 0
                : Math.Round(rate.TotalBytesPerSecond / busiest * 100);
    }

    /// <summary>The two letters a row shows in place of an icon.</summary>
    private static string InitialsFor(string name)
    {
        // Splits on spaces, hyphens, underscores and dots. "disk cleaner" gives DC and "my_app"
        // gives MA. A single word takes its first two characters, so "tracker" gives TR. A
        // one-letter name is kept as it is, and an empty name gives an empty string.
        var words = name.Split([' ', '-', '_', '.'], StringSplitOptions.RemoveEmptyEntries);
        var text = words.Length >= 2
            ? $"{words[0][0]}{words[1][0]}"
            : name.Length >= 2 ? name[..2] : name;
        // Upper-cased with the invariant culture, so the letters do not change with the user's
        // locale.
        return text.ToUpperInvariant();
    }

    /// <summary>
    /// A plain reference to the app, built from the row's current key, path and name.
    /// </summary>
    internal AppRef ToRef() => new()
    {
        Key = Key,
        ExePath = ExePath,
        DisplayName = DisplayName,
    };

    /// <summary>
    /// Whether the app is blocked in the firewall (observable, so the flyout's
    /// firewall menu can say the right thing each time it opens).
    /// </summary>
    public bool IsBlocked => FirewallActions.IsBlocked(Key);

    /// <summary>"Block in firewall", or "Unblock in firewall" once it is.</summary>
    public string FirewallLabel => IsBlocked ? "Unblock in firewall" : "Block in firewall";

    /// <summary>"Don't record this app (incognito)", or the way back once it is one.</summary>
    public string IncognitoLabel =>
        SluiceServices.Settings.IncognitoApps.Any(a => a.Key == Key)
            ? "Record this app again"
            : "Don't record this app (incognito)";

    /// <summary>
    /// Whether the app has priority. Observable, so the flyout's menu can say the
    /// right thing each time it opens.
    /// </summary>
    public bool IsPriority => SluiceServices.Settings.IsPriority(Key);

    /// <summary>"Prioritise this app", or the way back once it is one.</summary>
    public string PriorityLabel
        => IsPriority ? "Stop prioritising this app" : "Prioritise this app";

    /// <summary>
    /// The row's tint, so a prioritised row reads as prioritised. No tint when
    /// the app has no priority.
    /// </summary>
    public Brush RowBackground => IsPriority ? Theming.PriorityTint : Theming.NoTint;

    /// <summary>
    /// The edge follows priority like RowBackground; without priority both use the same NoTint
    /// brush.
    /// </summary>
    public Brush RowEdge => IsPriority ? Theming.PriorityEdge : Theming.NoTint;

    /// <summary>The names of the user's groups the app is in, for the flyout's badge.</summary>
    public string GroupText => string.Join(", ", SharedBudgets.GroupNames(SluiceServices.Settings.Groups, Key));

    /// <summary>True when the badge has something to say and the row is not already
    /// under its group's row.</summary>
    public bool ShowGroupBadge => GroupText.Length > 0 && !_underGroup;

    public string GroupToolTip => "Shares a limit with the rest of its group (Dashboard > Groups).";

    /// <summary>Reads the group, firewall, incognito and priority state again.</summary>
    public void RefreshFirewall()
    {
        // Each of these reads settings or the firewall on every get, so raising them makes the
        // bindings fetch fresh values after a change made elsewhere.
        Raise(nameof(GroupText));
        Raise(nameof(ShowGroupBadge));
        Raise(nameof(IsBlocked));
        Raise(nameof(FirewallLabel));
        Raise(nameof(IncognitoLabel));
        Raise(nameof(IsPriority));
        Raise(nameof(PriorityLabel));
        Raise(nameof(RowBackground));
        Raise(nameof(RowEdge));
    }
}
