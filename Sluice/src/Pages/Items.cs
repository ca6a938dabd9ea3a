/*
 * The rows and small helpers the dashboard's lists bind to: the period picked on a page's selector
 * bar, a usage row, a connection row, an activity row, a rule row, and the badge fill behind an
 * activity icon. Rows that show an app icon load it after construction and notify HasIcon with it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sluice.Core.Network;
using Sluice.Core.Rules;
using Sluice.Core.Storage;
using Sluice.Services;
using Sluice.ViewModels;

namespace Sluice.Pages;

/// <summary>A page's chosen span: today by the hour, or the last 7 or 30 days by the day.</summary>
public sealed record Period(DateTime FromUtc, DateTime ToUtc, bool Hourly, string FileTag)
{
    /// <summary>The Tag of the bar's selected item; null (today) when nothing is selected.</summary>
    public static string? SelectedTag(SelectorBar bar) => bar.SelectedItem?.Tag as string;

    public static Period For(string? tag)
    {
        var today = DateTime.Today;
        return tag switch
        {
            "week" => new(today.AddDays(-6).ToUniversalTime(), DateTime.UtcNow, false, "week"),
            "month" => new(today.AddDays(-29).ToUniversalTime(), DateTime.UtcNow, false, "month"),
            _ => new(today.ToUniversalTime(), DateTime.UtcNow, true, "today"),
        };
    }
}

public static class UsageNames
{
    /// <summary>
    /// One detail per total, in order: the path of an app whose name another row shares, so the two
    /// can be told apart; null otherwise.
    /// </summary>
    public static IReadOnlyList<string?> Details(IReadOnlyList<AppUsageTotal> totals) =>
        totals.Select(t => totals.Count(o => o.DisplayName == t.DisplayName) > 1 ? t.ExePath : null).ToList();
}

/// <summary>One app's usage over the period, with its share of the whole.</summary>
public sealed class UsageRow : Observable
{
    private ImageSource? _icon;

    public UsageRow(AppUsageTotal total, long grand)
    {
        Total = total;
        Share = grand <= 0 ? 0 : total.TotalBytes * 100.0 / grand;
        if (total.ExePath is not null) LoadIconAsync(total.ExePath);
    }

    public AppUsageTotal Total { get; }
    public string? Detail { get; init; }
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
    public string Name => Total.DisplayName;
    public string Initials => Name.Length < 2 ? Name.ToUpperInvariant() : Name[..2].ToUpperInvariant();
    public double Share { get; }
    public string ShareText => $"{Share:0}%";
    public string Down => "↓ " + Bytes(Total.DownBytes);
    public string Up => "↑ " + Bytes(Total.UpBytes);
    public string All => Bytes(Total.TotalBytes);
    public string Tooltip => $"{Total.DownBytes:N0} bytes down, {Total.UpBytes:N0} bytes up";

    public ImageSource? Icon
    {
        get => _icon;
        private set { if (Set(ref _icon, value)) Raise(nameof(HasIcon)); }
    }

    public bool HasIcon => _icon != null;

    /// <summary>A byte count in the largest unit that keeps it at or over one.</summary>
    public static string Bytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };

    private async Task LoadIconAsync(string exePath) => Icon = await AppIconCache.GetAsync(exePath);
}

/// <summary>One remote endpoint an app talked to.</summary>
public sealed class ConnectionItem(ConnectionRow row)
{
    public ConnectionRow Row { get; } = row;
    public string App => Row.AppName ?? Row.AppKey;
    public string Host => Row.HostName ?? "—";
    public string Address => Row.Remote;
    public string Port => $"{Row.Port} {(Row.Protocol == PortOwnerTable.Udp ? "UDP" : "TCP")}";
    public string Down => UsageRow.Bytes(Row.DownBytes);
    public string Up => UsageRow.Bytes(Row.UpBytes);
    public string LastSeen => Row.LastSeenUtc.ToLocalTime().ToString("d MMM HH:00");

    /// <summary>Blank search text matches every row; otherwise the app, host, address or port must contain it.</summary>
    public bool Matches(string? text) => string.IsNullOrWhiteSpace(text)
        || new[] { App, Host, Address, Row.Port.ToString() }.Any(s => s.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>One line of the activity log, with its app's icon when its path is known.</summary>
public sealed class ActivityItem : Observable
{
    private ImageSource? _icon;

    public ActivityItem(ActivityEntry entry, string? exePath)
    {
        Entry = entry;
        if (exePath is not null) LoadIconAsync(exePath);
    }

    public ActivityEntry Entry { get; }
    public string Time => Entry.AtUtc.ToLocalTime().ToString("d MMM HH:mm:ss");
    public string Kind => Entry.Kind;
    public string Message => Entry.Message;
    public bool IsError => Entry.Kind == "Error";

    public string Glyph => Entry.Kind switch
    {
        "Limit" => Glyphs.Chart,
        "Rule" => Glyphs.Rule,
        "Data cap" => Glyphs.Calculator,
        "Firewall" => Glyphs.Firewall,
        "Alert" => Glyphs.Bell,
        "Settings" => Glyphs.Settings,
        "Licence" => Glyphs.Key,
        "Error" => Glyphs.Warning,
        _ => Glyphs.Star,
    };

    public ImageSource? Icon
    {
        get => _icon;
        private set { if (Set(ref _icon, value)) Raise(nameof(HasIcon)); }
    }

    public bool HasIcon => _icon != null;

    private async Task LoadIconAsync(string exePath) => Icon = await AppIconCache.GetAsync(exePath);
}

/// <summary>The round fill behind an activity row's glyph: critical for errors, the accent otherwise.</summary>
public static class Badge
{
    public static Brush Fill(bool isError) =>
        (Brush)Application.Current.Resources[isError ? "SystemFillColorCriticalBrush" : "AccentFillColorDefaultBrush"];
}

/// <summary>One saved rule, with whether the engine has it in force and its usage line.</summary>
public sealed class RuleItem(RuleSetting rule, bool isActive, string? extra)
{
    public RuleSetting Rule { get; } = rule;
    public bool IsActive { get; } = isActive;
    public string? Extra { get; } = extra;
    public bool HasExtra => Extra is not null;
    public string Name => Rule.Name;
    public string Description => RuleEngine.Describe(Rule, Ui.Ladder);
    public string Status => !Rule.Enabled ? "Off" : IsActive ? "Active" : "Waiting";

    public string Glyph => Rule.Kind switch
    {
        RuleKind.Schedule => Glyphs.Clock,
        RuleKind.DataCap => Glyphs.Calculator,
        _ => Glyphs.Star,
    };
}
