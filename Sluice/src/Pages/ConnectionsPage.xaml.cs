/*
 * Shows the remote endpoints recorded in the database for a chosen period and app, narrowed by a
 * search box, with CSV export. Period and app changes rerun Load, which queries the database into
 * _all. Search edits only rerun ApplySearch, which filters _all into _shown. Both the list and the
 * export read _shown.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Core.Network;
using Sluice.Core.Storage;
using Sluice.Core.Traffic;
using Sluice.Services;

namespace Sluice.Pages;

/// <summary>
///     Every remote endpoint an application has talked to in the selected period, all connections
///     aggregated together and shown as hostnames. Useful for a quick "what is this program
///     phoning home to" check.
/// </summary>
public sealed partial class ConnectionsPage : Page
{
    /// <summary>
    /// Every row from the last query, kept so search edits can refilter without touching the
    /// database.
    /// </summary>
    private List<ConnectionItem> _all = new();

    /// <summary>
    /// Null when the navigation parameter isn't a DashboardWindow, in which case the export passes
    /// a zero window handle.
    /// </summary>
    private DashboardWindow _window;

    private List<ConnectionItem> _shown = new();

    public ConnectionsPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        _window = e.Parameter as DashboardWindow;
        // Its null Tag becomes a null app filter in Load, which is how all apps are queried.
        AppFilter.Items.Add(new ComboBoxItem { Content = "All apps", Tag = null });
        foreach (var app in SluiceServices.Database.KnownApps())
        {
            AppFilter.Items.Add(new ComboBoxItem { Content = app.DisplayName, Tag = app.Key });
        }

        // This raises OnFilterChanged, but that handler skips while the page isn't loaded yet, so
        // Load is called directly below.
        AppFilter.SelectedIndex = 0;
        Load();

        // A snapshot sitting in the database as a bare address gets its name now. Once the
        // lookup has something, the page reloads so the rows show it.
        if (SluiceServices.IsDemo)
        {
            return;
        }

        // An async void method has no caller to catch failures, so the catch keeps them here. The
        // IsLoaded check skips the reload if the page was unloaded while the lookup ran.
        try
        {
            await Task.Run(() => HostNameResolver.ResolvePendingAsync(SluiceServices.Database));
            if (IsLoaded)
            {
                Load();
            }
        }
        catch (Exception)
        {
            // best effort, the rows simply stay as they are
        }
    }

    private void OnPeriodChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        if (IsLoaded)
        {
            Load();
        }
    }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            Load();
        }
    }

    private void OnSearchChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        ApplySearch();
    }

    private void Load()
    {
        SluiceServices.Log.Flush(DateTime.UtcNow);
        var period = Period.For(Period.SelectedTag(PeriodBar));
        var app = (AppFilter.SelectedItem as ComboBoxItem)?.Tag as string;
        _all = SluiceServices.Database.Connections(period.FromUtc, app, 2000)
            .Select(r => new ConnectionItem(r))
            .ToList();
        ApplySearch();
    }

    private void ApplySearch()
    {
        // Each keystroke refilters the rows already loaded, and ConnectionItem.Matches decides
        // what the text hits.
        _shown = _all.Where(c => c.Matches(Search.Text)).ToList();
        List.ItemsSource = _shown;
        // N0 adds group separators, so 1234 rows read "1,234 endpoints" in an en-US culture, while
        // exactly one row gets the singular.
        Count.Text = _shown.Count == 1 ? "1 endpoint" : $"{_shown.Count:N0} endpoints";
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        // Exports _shown, so the file holds exactly the rows currently listed after the app,
        // period and search filters. The name joins the period's FileTag with today's local date.
        var period = Period.For(Period.SelectedTag(PeriodBar));
        try
        {
            // Protocol 17 is UDP's IP protocol number, and any other value is written as TCP. Last
            // seen is local time cut to the hour, so 14:37 becomes 14:00.
            var saved = CsvExport.Save(_window?.Hwnd ?? IntPtr.Zero,
                $"sluice-connections-{period.FileTag}-{DateTime.Now:yyyyMMdd}.csv",
                ["App", "Host", "Address", "Port", "Protocol", "Downloaded bytes", "Uploaded bytes", "Last seen (local)"],
                _shown.Select(c => new object[]
                {
                    c.App,
                    c.Row.HostName,
                    c.Address,
                    c.Row.Port,
                    c.Row.Protocol == PortOwnerTable.Udp ? "UDP" : "TCP",
                    c.Row.DownBytes,
                    c.Row.UpBytes,
                    c.Row.LastSeenUtc.ToLocalTime().ToString("yyyy-MM-dd HH:00")
                }));
            // A null result shows no message.
            if (saved is not null)
            {
                UsagePage.Show(ExportResult, InfoBarSeverity.Success, $"Saved {saved}");
            }
        }
        catch (Exception ex)
        {
            // The row projection is enumerated inside Save, so failures there also land in this
            // InfoBar instead of escaping the click handler.
            UsagePage.Show(ExportResult, InfoBarSeverity.Error, $"Couldn't save the CSV: {ex.Message}");
        }
    }
}
