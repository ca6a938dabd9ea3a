/*
 * The Firewall page: the connection mode (Off, Ask, Lockdown), the profiles, the blocked and the
 * allowed apps with each program's signer and VirusTotal verdict, and the removal of every rule
 * Sluice added. Switching Ask on offers to allow every app Sluice has already seen. Each change
 * goes through FirewallActions or the firewall controller, is logged and saved, and the page is
 * drawn again from the settings; _loading keeps that redraw from being taken as a choice.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Core.Firewall;
using Sluice.Core.Rules;
using Sluice.Core.Settings;
using Sluice.Core.Storage;
using Sluice.Services;

namespace Sluice.Pages;

public sealed partial class FirewallPage : Page
{
    /// <summary>
    /// Keeps the page's controls in step with SluiceSettings. Load fills the controls from the
    /// settings. Each handler changes the settings, has FirewallActions or SluiceServices put the
    /// change in force, and then calls Load, so the page shows what was stored rather than what was
    /// clicked. Mode changes and the remove-all action share SetMode, which applies, logs, saves
    /// and redraws in that order. _loading is raised only while Load runs, because setting
    /// Modes.SelectedIndex there fires OnModeChanged.
    /// </summary>
    private bool _loading;

    public FirewallPage() => InitializeComponent();

    private static SluiceSettings Settings => SluiceServices.Settings;

    protected override void OnNavigatedTo(NavigationEventArgs e) => Load();

    private void Load()
    {
        _loading = true;
        // Mode and index are converted by plain casts here and in OnModeChanged, so the order of
        // the list's items must match the FirewallMode values.
        Modes.SelectedIndex = (int)Settings.FirewallMode;
        Profiles.ItemsSource = Settings.Profiles.Select(p => p.Name).ToList();
        // FindIndex gives -1 when the active id matches no saved profile, which leaves nothing
        // selected, and OnSwitchClick then does nothing.
        Profiles.SelectedIndex = Settings.Profiles.FindIndex(p => p.Id == Settings.ActiveProfileId);
        Blocked.ItemsSource = Settings.BlockedApps.Select(a => new FirewallAppItem(a)).ToList();
        Allowed.ItemsSource = Settings.AllowedApps.Select(a => new FirewallAppItem(a)).ToList();
        NoBlocked.Visibility = Settings.BlockedApps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoAllowed.Visibility = Settings.AllowedApps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _loading = false;
    }

    private async void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index means nothing is selected, which is not a mode.
        if (_loading || Modes.SelectedIndex < 0) return;
        var mode = (FirewallMode)Modes.SelectedIndex;
        // The offer is made only when moving into Ask from another mode, not when Ask is picked
        // again.
        if (mode == FirewallMode.Ask && Settings.FirewallMode != FirewallMode.Ask)
        {
            // Apps already on either list are left out, so Allow all adds no duplicates and never
            // moves a blocked app onto the allow-list.
            var seen = SluiceServices.Database.KnownApps()
                .Where(a => !FirewallActions.IsBlocked(a.Key) && !FirewallActions.IsAllowed(a.Key)).ToList();
            if (seen.Count > 0 && await new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Allow the apps already seen?",
                    Content = $"Sluice has seen {seen.Count} apps on the network. Allow them all, so only new apps are asked about?",
                    PrimaryButtonText = "Allow all",
                    CloseButtonText = "Ask about each",
                    DefaultButton = ContentDialogButton.Primary,
                }.ShowAsync() == ContentDialogResult.Primary)
                Settings.AllowedApps.AddRange(seen.Select(a => new AppRef { Key = a.Key, ExePath = a.ExePath, DisplayName = a.DisplayName }));
        }
        // Reached whichever button closed the dialog: Ask about each still switches the mode, only
        // without adding any apps.
        SetMode(mode, $"Connection mode set to {mode}.");
    }

    private void SetMode(FirewallMode mode, string message)
    {
        Settings.FirewallMode = mode;
        // ApplyMode reads the mode from the settings, so the mode must be stored before this call.
        FirewallActions.ApplyMode();
        SluiceServices.Log.Log(LogKind.Firewall, message);
        SluiceServices.SettingsChanged();
        Load();
    }

    private void OnSwitchClick(object sender, RoutedEventArgs e)
    {
        if (Profiles.SelectedIndex < 0) return;
        SluiceServices.SwitchProfile(Settings.Profiles[Profiles.SelectedIndex]);
        Load();
    }

    private async void OnSaveProfileClick(object sender, RoutedEventArgs e)
    {
        var name = new TextBox { PlaceholderText = "Home, Work, Travel…" };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Save the current settings as a profile",
            Content = name,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancelling the click keeps the dialog open while the name is blank or only spaces, so a
        // profile never gets an empty name.
        dialog.PrimaryButtonClick += (_, args) => args.Cancel = string.IsNullOrWhiteSpace(name.Text);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var profile = SluiceProfile.Capture(name.Text.Trim(), Settings);
        Settings.Profiles.Add(profile);
        // The new profile becomes the active one, so the Load below selects it in the list.
        Settings.ActiveProfileId = profile.Id;
        SluiceServices.Log.Log(LogKind.Settings, $"Profile \"{profile.Name}\" saved.");
        SluiceServices.SettingsChanged();
        Load();
    }

    private void OnUnblockClick(object sender, RoutedEventArgs e)
    {
        FirewallActions.Unblock(((FirewallAppItem)((FrameworkElement)sender).Tag).App);
        Load();
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        FirewallActions.Remove(((FirewallAppItem)((FrameworkElement)sender).Tag).App);
        Load();
    }

    /// <summary>Every rule Sluice added goes, so no app stays blocked by it.</summary>
    private void OnRemoveAllClick(object sender, RoutedEventArgs e)
    {
        SluiceServices.Firewall.RemoveAllRules();
        // The blocked list is emptied to match the removed rules. The allow-list is kept, and
        // SetMode applies the current mode again with it.
        Settings.BlockedApps.Clear();
        SetMode(Settings.FirewallMode, "Every Sluice firewall rule was removed.");
    }
}
