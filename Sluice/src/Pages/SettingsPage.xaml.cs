/*
 * Fills the page's controls from shared services each time it is navigated to, then writes each
 * user change straight back to those services. OnNavigatedTo sets the link speeds, the
 * start-at-login switch and the about line, and ShowSecurity fills the privacy and security
 * section, all while _loading is set. Handlers that change the settings object call
 * SettingsChanged afterwards, and the ones that alter what ShowSecurity displays run it again so
 * the status text stays current.
 */
using System.Diagnostics;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Services;

namespace Sluice.Pages;

public sealed partial class SettingsPage : Page
{
    // Set while loading the controls so switching a toggle on doesn't also fire its Toggled handler.
    private bool _loading;

    public SettingsPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _loading = true;
        var vm = SluiceServices.ViewModel;
        // A speed of 0 or less counts as unset and becomes NaN, which leaves the NumberBox empty;
        // Valid turns NaN back into 0 on save.
        DownMbps.Value = vm.DownloadLinkMbps > 0 ? vm.DownloadLinkMbps : double.NaN;
        UpMbps.Value = vm.UploadLinkMbps > 0 ? vm.UploadLinkMbps : double.NaN;
        StartWithWindows.IsOn = StartupTask.IsEnabled();
        var version = typeof(App).Assembly.GetName().Version;
        var dataFolder = SluiceServices.DataFolder;
        // ToString(3) keeps major.minor.build, e.g. 1.2.3; a null DataFolder also disables the
        // open-folder button below.
        About.Text = $"Sluice {version?.ToString(3)} by SelroNix · " + (dataFolder is null ? "demo mode: nothing is saved" : $"data in {dataFolder}");
        OpenDataButton.IsEnabled = dataFolder is not null;
        ShowSecurity();
        _loading = false;
    }

    private void ShowSecurity()
    {
        var settings = SluiceServices.Settings;
        MiniViewer.IsOn = SluiceServices.Widget.Visible;
        // Only whether an encrypted key is stored is checked, and the reputation service's last
        // error replaces the default line when it has one.
        VirusTotalStatus.Text = settings.VirusTotalKeyProtected is null
            ? "Not set - reputation checks are off."
            : "Key saved (encrypted for your Windows account). " + (SluiceServices.Reputation?.LastError ?? "Apps are checked as they appear.");
        ThreatList.IsOn = settings.ThreatListEnabled;
        // A null or empty list gives the generic text; otherwise N0 groups digits, e.g. 12345 as
        // 12,345 in English cultures.
        var threatCount = SluiceServices.Threats?.Count ?? 0;
        ThreatStatus.Text = threatCount > 0
            ? $"{threatCount:N0} addresses from abuse.ch's Feodo Tracker list, refreshed daily."
            : "abuse.ch's Feodo Tracker botnet list, downloaded daily.";
        IncognitoAll.IsOn = settings.IncognitoAll;
        IncognitoApps.Text = settings.IncognitoApps.Count == 0
            ? "No apps are individually incognito."
            : "Not recorded: " + string.Join(", ", settings.IncognitoApps.Select(a => a.DisplayName));
        // The button only shows when there are per-app entries to clear.
        IncognitoClear.Visibility = settings.IncognitoApps.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnVirusTotalSaveClick(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only input is ignored, so Save cannot remove the key; that goes
        // through the Remove button.
        if (string.IsNullOrWhiteSpace(VirusTotalKey.Password))
        {
            return;
        }
        SluiceServices.Settings.SetVirusTotalKey(VirusTotalKey.Password);
        VirusTotalKey.Password = "";
        SluiceServices.Log.Log("Settings", "VirusTotal key saved; apps will be checked.");
        SluiceServices.SettingsChanged();
        ShowSecurity();
    }

    private void OnVirusTotalClearClick(object sender, RoutedEventArgs e)
    {
        SluiceServices.Settings.SetVirusTotalKey(null);
        SluiceServices.SettingsChanged();
        ShowSecurity();
    }

    private void OnThreatListToggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        SluiceServices.Settings.ThreatListEnabled = ThreatList.IsOn;
        SluiceServices.SettingsChanged();
    }

    private void OnIncognitoToggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        SluiceServices.Settings.IncognitoAll = IncognitoAll.IsOn;
        SluiceServices.Log.Log("Settings", IncognitoAll.IsOn ? "Incognito on: history recording paused." : "Incognito off: recording history again.");
        SluiceServices.SettingsChanged();
    }

    private void OnIncognitoClearClick(object sender, RoutedEventArgs e)
    {
        SluiceServices.Settings.IncognitoApps.Clear();
        SluiceServices.SettingsChanged();
        ShowSecurity();
    }

    private void OnMiniViewerToggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Mini viewer visibility goes to the widget directly, without SettingsChanged.
        SluiceServices.Widget.SetVisible(MiniViewer.IsOn);
    }

    private void OnLinkSaveClick(object sender, RoutedEventArgs e)
    {
        // Rejects exactly one empty box; both empty saves 0 and 0 through Valid, the same as
        // Clear, and both filled saves both values.
        if (double.IsNaN(DownMbps.Value) != double.IsNaN(UpMbps.Value))
        {
            LinkMessage.Text = "Enter both speeds, or use Clear.";
            return;
        }
        SluiceServices.ViewModel.SetLinkSpeed(Valid(DownMbps.Value), Valid(UpMbps.Value));
        LinkMessage.Text = "Saved.";
    }

    private void OnLinkClearClick(object sender, RoutedEventArgs e)
    {
        DownMbps.Value = UpMbps.Value = double.NaN;
        SluiceServices.ViewModel.SetLinkSpeed(0, 0);
        LinkMessage.Text = "Cleared - sliders use fixed steps.";
    }

    /// <summary>
    /// NaN is how an empty NumberBox reports its value; 0 is the unset link speed.
    /// </summary>
    private static double Valid(double value) => double.IsNaN(value) ? 0 : value;

    private void OnStartWithWindowsToggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        if (!StartupTask.SetEnabled(StartWithWindows.IsOn))
        {
            // Registering the startup task can refuse - put the switch back rather than lie.
            _loading = true;
            // With _loading set, the Toggled event from this flip returns early instead of calling
            // SetEnabled again.
            StartWithWindows.IsOn = !StartWithWindows.IsOn;
            _loading = false;
        }
    }

    private void OnOpenDataClick(object sender, RoutedEventArgs e)
    {
        var dataFolder = SluiceServices.DataFolder;
        if (dataFolder is not null)
        {
            // The path is quoted so a folder name with spaces reaches explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dataFolder}\"") { UseShellExecute = true });
        }
    }
}
