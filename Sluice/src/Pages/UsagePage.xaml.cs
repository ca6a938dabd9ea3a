/*
 * Code-behind for the usage page. Load reads the selected period, flushes the log, then queries
 * per-app totals from the database, fills the summary texts and the list, and finally calls
 * DrawChart. _rows and _chartApp are shared: DrawChart and the export both read _rows, so Load
 * must replace it before drawing. Picking a list row or clicking "Show all apps" changes _chartApp
 * and redraws only the chart, not the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Core.Storage;
using Sluice.Services;
using Microsoft.UI.Xaml.Media.Imaging;
using Sluice.Core.Rules;
using Sluice.Core.Security;
using Sluice.ViewModels;
using System.Threading.Tasks;

namespace Sluice.Pages;

/// <summary>Usage: how much each app has moved over the chosen period.</summary>
public sealed partial class UsagePage : Page
{
    /// <summary>
    /// Matches the 190 px chart Grid in the XAML; Segment scales each byte count against this
    /// height.
    /// </summary>
    private const double BarArea = 190;   // px the tallest bar's two segments share

    private DashboardWindow? _window;
    private List<UsageRow> _rows = [];
    private string? _chartApp;                // AppKey of the bar that stays selected across period changes

    public UsagePage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Null when the parameter is not a DashboardWindow; the export then passes IntPtr.Zero as
        // the dialog owner.
        _window = e.Parameter as DashboardWindow;
        Load();
    }

    private void OnPeriodChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // Ignores selection events raised before the page is loaded; OnNavigatedTo performs the
        // first Load.
        if (IsLoaded) Load();
    }

    private void Load()
    {
        var period = Period.For(Period.SelectedTag(PeriodBar));
        SluiceServices.Log.Flush(DateTime.UtcNow);         // bring the journal up to date before reading it

        var totals = SluiceServices.Database.UsageByApp(period.FromUtc, period.ToUtc);
        // The grand total is passed to every row as the denominator for its share of the period.
        var grand = totals.Sum(t => t.TotalBytes);
        DownTotal.Text = UsageRow.Bytes(totals.Sum(t => t.DownBytes));
        UpTotal.Text = UsageRow.Bytes(totals.Sum(t => t.UpBytes));
        TopApp.Text = totals.Count > 0 ? totals[0].DisplayName : "—";

        // Details are matched to totals by index, so they must come back in the same order and
        // with the same count.
        var details = UsageNames.Details(totals);
        // The new list drops the selection; with _chartApp cleared first, OnAppSelected ignores that.
        var chosen = _chartApp;
        _chartApp = null;
        _rows = totals.Select((t, i) => new UsageRow(t, grand) { Detail = details[i] }).ToList();
        AppList.ItemsSource = _rows;
        AppsEmpty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // A bar that vanished takes its selection with it.
        var keep = _rows.FirstOrDefault(r => r.Total.AppKey == chosen);
        _chartApp = keep?.Total.AppKey;
        AppList.SelectedItem = keep;

        DrawChart(period);
    }

    private void OnAppSelected(object sender, SelectionChangedEventArgs e)
    {
        // Null when the selection is cleared, which switches the chart to all apps.
        var key = (AppList.SelectedItem as UsageRow)?.Total.AppKey;
        if (key == _chartApp) return;              // Load re-selects the same row
        _chartApp = key;
        DrawChart(Period.For(Period.SelectedTag(PeriodBar)));
    }

    /// <summary>
    /// Clearing the selection raises OnAppSelected with a null key, which redraws the chart for all
    /// apps.
    /// </summary>
    private void OnShowAllClick(object sender, RoutedEventArgs e) => AppList.SelectedItem = null;

    /// <summary>Charts the hours of one day or one bar per day otherwise — stacked bytes
    /// down/up for all apps or the one selected.</summary>
    private void DrawChart(Period period)
    {
        // Falls back to "All apps" both when nothing is selected and when _chartApp is not among
        // the current rows.
        var selected = _rows.FirstOrDefault(r => r.Total.AppKey == _chartApp);
        ChartTitle.Text = selected?.Name ?? "All apps";
        ShowAll.Visibility = selected is null ? Visibility.Collapsed : Visibility.Visible;

        var hours = SluiceServices.Database.UsageHours(period.FromUtc, period.ToUtc, _chartApp);
        var buckets = Buckets(period, hours);
        // The floor of 1 keeps Segment's divisor nonzero; with no traffic, every segment gets zero
        // height.
        var max = Math.Max(1, buckets.Max(b => b.Down + b.Up));    // tallest bar fills the plot

        // DrawChart runs again on every period or selection change, so the columns and children of
        // both grids are rebuilt from scratch.
        ChartBars.Children.Clear(); ChartBars.ColumnDefinitions.Clear();
        ChartAxis.Children.Clear(); ChartAxis.ColumnDefinitions.Clear();
        ChartMax.Text = UsageRow.Bytes(max);
        ChartEmpty.Visibility = hours.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Thin the axis labels so they don't mash together: every third hour is labelled; days thin out to about ten.
        var step = period.Hourly ? 3 : Math.Max(1, (int)Math.Ceiling(buckets.Count / 10.0));

        // Label step example: a 30-day month gives ceil(3.0) = 3, so buckets 0, 3, …, 27 are
        // labelled; a 7-day week gives 1, so every day is labelled.
        for (var i = 0; i < buckets.Count; i++)
        {
            var b = buckets[i];
            ChartBars.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            ChartAxis.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

            var bar = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new(2, 0, 2, 0) };
            bar.Children.Add(Segment(b.Up, max, "AccentFillColorTertiaryBrush", top: true));     // upload on top
            // Rounded top corners go on whichever segment is topmost, which is the download
            // segment only when there is no upload.
            bar.Children.Add(Segment(b.Down, max, "AccentFillColorDefaultBrush", top: b.Up == 0));
            ToolTipService.SetToolTip(bar, $"{b.Label}\n↓ {UsageRow.Bytes(b.Down)}   ↑ {UsageRow.Bytes(b.Up)}");

            // A hit area spanning the full plot height, so empty buckets still show their tooltip.
            var slot = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
            slot.Children.Add(bar);
            // The slot carries the same tooltip text as the bar it holds.
            ToolTipService.SetToolTip(slot, ToolTipService.GetToolTip(bar));
            Grid.SetColumn(slot, i);
            ChartBars.Children.Add(slot);

            if (i % step != 0) continue;
            var label = new TextBlock
            {
                Text = b.Axis, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Grid.SetColumn(label, i);
            // The span is clipped at the last column: 31 buckets with step 4 give the label at 28
            // a span of 3.
            Grid.SetColumnSpan(label, Math.Min(step, buckets.Count - i));  // a ranged label spans its own days
            // A label that spans several days is left-aligned so it starts at the first day it
            // covers.
            if (step > 1) label.HorizontalAlignment = HorizontalAlignment.Left;
            ChartAxis.Children.Add(label);
        }
    }

    /// <summary>
    /// Nonzero traffic gets at least 2 px so it stays visible. With max 1000, 5 bytes gives 0.95
    /// px, raised to 2, and 500 bytes gives 95 px.
    /// </summary>
    private static Border Segment(long bytes, long max, string brush, bool top) => new()
    {
        Height = bytes <= 0 ? 0 : Math.Max(2, bytes / (double)max * BarArea),
        Background = (Brush)Application.Current.Resources[brush],
        CornerRadius = top ? new CornerRadius(3, 3, 0, 0) : new CornerRadius(0),
    };

    /// <summary>The plot's points in local time: the 24 hours of the period's first day when hourly,
    /// one per day up to today otherwise.</summary>
    private static List<Bucket> Buckets(Period period, IReadOnlyList<Core.Storage.UsageHour> hours)
    {
        var byLocal = hours.Select(h => (Local: SluiceDatabase.HourStartUtc(h.Hour).ToLocalTime(), h.DownBytes, h.UpBytes)).ToList();
        var fromLocal = period.FromUtc.ToLocalTime();

        if (period.Hourly)
        {
            // Always 24, however quiet the night.
            return Enumerable.Range(0, 24).Select(hour =>
            {
                // Only hours on the period's first local date are counted. If a local hour occurs
                // twice at a clock change, both are summed into one bucket.
                var sum = byLocal.Where(h => h.Local.Date == fromLocal.Date && h.Local.Hour == hour).ToList();
                return new Bucket($"{hour:00}", $"{hour:00}:00-{hour:00}:59",
                    sum.Sum(h => h.DownBytes), sum.Sum(h => h.UpBytes));
            }).ToList();
        }

        // Counts from the period's local start date through today inclusive; a start three days
        // ago gives 4 buckets.
        var days = (DateTime.Today - fromLocal.Date).Days + 1;
        return Enumerable.Range(0, days).Select(offset =>
        {
            var day = fromLocal.Date.AddDays(offset);
            var sum = byLocal.Where(h => h.Local.Date == day).ToList();
            return new Bucket(day.ToString("d MMM"), day.ToString("ddd d MMM"),
                sum.Sum(h => h.DownBytes), sum.Sum(h => h.UpBytes));
        }).ToList();
    }

    /// <summary>
    /// Axis is the short label under the chart; Label heads the bar's tooltip.
    /// </summary>
    private sealed record Bucket(string Axis, string Label, long Down, long Up);

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        var period = Period.For(Period.SelectedTag(PeriodBar));
        try
        {
            // The default file name combines the period's FileTag with the local date in yyyyMMdd
            // form; the rows come from _rows, so they match the list on screen.
            var saved = CsvExport.Save(_window?.Hwnd ?? IntPtr.Zero, $"sluice-usage-{period.FileTag}-{DateTime.Now:yyyyMMdd}.csv",
                ["App", "Path", "Downloaded bytes", "Uploaded bytes", "Total bytes"],
                _rows.Select(r => new object[] { r.Name, r.Total.ExePath!, r.Total.DownBytes, r.Total.UpBytes, r.Total.TotalBytes }));
            // A null result leaves the InfoBar as it was.
            if (saved is not null) Show(ExportResult, InfoBarSeverity.Success, "Saved " + saved);
        }
        catch (Exception ex) { Show(ExportResult, InfoBarSeverity.Error, "Couldn't save the CSV: " + ex.Message); }
    }

    /// <summary>
    /// Severity and message are set before the bar opens, so it never shows the previous message.
    /// </summary>
    internal static void Show(InfoBar bar, InfoBarSeverity severity, string message)
    {
        bar.Severity = severity;
        bar.Message = message;
        bar.IsOpen = true;
    }
}

/*
 * Wraps one AppRef as a list row whose firewall state, action labels and detail line are computed
 * on every read from FirewallActions and the database. Because nothing caches them, callers must
 * call Refresh after a block or allow change so that bindings re-read State and the labels. The
 * icon loads asynchronously after construction, and its setter also notifies HasIcon.
 */
/// <summary>One program, with its icon, its firewall state and the labels for the actions that act on it.</summary>
public sealed class FirewallAppItem : Observable
{
    private ImageSource _icon;

    public FirewallAppItem(AppRef app)
    {
        App = app;
        if (app.ExePath != null)
        {
            // Started without awaiting, so Icon is still null when the constructor returns; apps
            // without a path get no icon.
            LoadIconAsync(app.ExePath);
        }
    }

    public AppRef App { get; }
    public string Name => App.DisplayName;
    public string Path => App.ExePath ?? "Windows (System)";
    /// <summary>
    /// Example: "firefox" gives "FI", and a one-letter name is uppercased whole.
    /// </summary>
    public string Initials => Name.Length < 2 ? Name.ToUpperInvariant() : Name[..2].ToUpperInvariant();

    public string State
    {
        get
        {
            // Blocked is checked first, so a key that is both blocked and allowed reads as
            // Blocked.
            if (FirewallActions.IsBlocked(App.Key))
            {
                return "Blocked";
            }
            return FirewallActions.IsAllowed(App.Key) ? "Allowed" : "Not decided";
        }
    }

    public string BlockLabel => FirewallActions.IsBlocked(App.Key) ? "Unblock" : "Block";
    public string AllowLabel => FirewallActions.IsAllowed(App.Key) ? "Remove from allow-list" : "Add to allow-list";

    public string Detail
    {
        get
        {
            if (App.ExePath == null)
            {
                return Path;
            }
            FileFingerprint fp = SluiceServices.Database.Fingerprint(App.ExePath);
            var verdict = fp == null ? null : ReputationService.Describe(SluiceServices.Database.Reputation(fp.Sha256));
            var signed = fp?.Signer == null ? "" : " · signed by " + fp.Signer;
            // Without a fingerprint or a verdict, only the path and any signer are shown.
            return verdict == null ? Path + signed : $"{Path}{signed} · VirusTotal: {verdict}";
        }
    }

    public ImageSource Icon
    {
        get => _icon;
        private set
        {
            if (Set(ref _icon, value))
            {
                Raise(nameof(HasIcon));
            }
        }
    }

    public bool HasIcon => _icon != null;

    public void Refresh()
    {
        Raise(nameof(State));
        Raise(nameof(BlockLabel));
        Raise(nameof(AllowLabel));
    }

    private async Task LoadIconAsync(string exePath) => Icon = await AppIconCache.GetAsync(exePath);
}
