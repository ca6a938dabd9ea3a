/*
 * Lists logged activity for the chosen period and kind, pairs each entry with its app's executable
 * path when one is known, and exports the listed rows to CSV. OnNavigatedTo fills the kind filter
 * and does the first load. Later period or kind changes reload through the same Load. Load keeps
 * the built rows in _items, and the export writes those rows without querying again, so the CSV
 * holds exactly what the list shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Core.Storage;
using Sluice.Services;

namespace Sluice.Pages;

/// <summary>What Sluice did — the single "admin panel" view across every
/// filter, data cap, alert, setting, firewall rule and the licence.</summary>
public sealed partial class ActivityPage : Page
{
    // The kinds the log carries.
    private static readonly string[] Kinds =
        ["Limit", "Rule", "Data cap", "Firewall", "Alert", "Settings", "Licence", "Error", "Sluice"];

    private DashboardWindow? _window;
    private List<ActivityItem> _items = [];

    public ActivityPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _window = e.Parameter as DashboardWindow;

        // Load reads this Tag as the kind, so choosing this first entry passes a null kind to the
        // activity query.
        KindFilter.Items.Add(new ComboBoxItem { Content = "Everything", Tag = null });
        foreach (var kind in Kinds)
            KindFilter.Items.Add(new ComboBoxItem { Content = kind, Tag = kind });
        KindFilter.SelectedIndex = 0;

        Load();
    }

    /// <summary>
    /// The IsLoaded check stops selection events that fire before the page has loaded from starting
    /// a query; OnNavigatedTo already does the first load.
    /// </summary>
    private void OnPeriodChanged(SelectorBar sender, Microsoft.UI.Xaml.Controls.SelectorBarSelectionChangedEventArgs args)
    { if (IsLoaded) Load(); }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    { if (IsLoaded) Load(); }

    private void Load()
    {
        var period = Pages.Period.For(Pages.Period.SelectedTag(PeriodBar));
        var kind = (KindFilter.SelectedItem as ComboBoxItem)?.Tag as string;

        // Maps each app key to its executable path, dropping apps with no path; ToDictionary
        // throws if two apps share a key.
        var paths = SluiceServices.Database.KnownApps()
            .Where(a => a.ExePath is not null)
            .ToDictionary(a => a.Key, a => a.ExePath!);

        // An entry with no app key, or whose key has no known path, gets a null path.
        _items = SluiceServices.Database.Activity(period.FromUtc, kind, 2000)
            .Select(a => new ActivityItem(a, a.AppKey is not null && paths.TryGetValue(a.AppKey, out var p) ? p : null))
            .ToList();

        List.ItemsSource = _items;
        Empty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        var period = Pages.Period.For(Pages.Period.SelectedTag(PeriodBar));
        try
        {
            // With no window passed at navigation the handle is zero; the file name ends with the
            // period tag and today's local date as yyyyMMdd.
            var saved = CsvExport.Save(_window?.Hwnd ?? IntPtr.Zero,
                $"sluice-activity-{period.FileTag}-{DateTime.Now:yyyyMMdd}.csv",
                ["Time (local)", "Kind", "App", "Message"],
                _items.Select(i => new object?[]
                {
                    i.Entry.AtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    i.Kind,
                    i.Entry.AppName, i.Message,
                }));
            // A null result shows nothing.
            if (saved is not null) UsagePage.Show(ExportResult, InfoBarSeverity.Success, "Saved " + saved);
        }
        catch (Exception ex)
        {
            UsagePage.Show(ExportResult, InfoBarSeverity.Error, "Couldn't save the CSV: " + ex.Message);
        }
    }
}
