/*
 * Shows and edits the priority settings: the apps that come first, how strongly they are favoured
 * and the line's download and upload speeds. OnNavigatedTo loads the stored values into the
 * controls, rebuilds the app rows, shows the status and starts a two-second timer that keeps
 * refreshing that status. Every user edit writes to the shared settings object, logs the change
 * and then goes through Changed, which notifies the services and redraws both the app list and the
 * status. The _loading flag keeps the initial load from counting as an edit.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Sluice.Pages;

/// <summary>
/// Everything Sluice needs to hold its line: the list of apps that should run first,
/// the link speed it reserves against, and a live view of what it is doing.
/// </summary>
public sealed partial class PriorityPage : Page
{
    /// <summary>
    /// Each tick only redraws the status bar. The timer starts in OnNavigatedTo and stops when the
    /// page unloads.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// True only while OnNavigatedTo fills the controls, so their change events do not write the
    /// same values back, log them and call Changed.
    /// </summary>
    private bool _loading;

    public PriorityPage()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => ShowStatus();
        Unloaded += (_, _) => _timer.Stop();
    }

    private static Core.Settings.SluiceSettings Settings => Services.SluiceServices.Settings;

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // The flag must be set before SelectedIndex changes, because that assignment raises
        // SelectionChanged.
        _loading = true;
        // The index is the enum value cast to int, so the order of the Strength items must match
        // the enum's values.
        Strength.SelectedIndex = (int)Settings.PriorityStrength;
        // NaN is the "missing" value these boxes use.
        DownMbps.Value = Settings.DownloadLinkMbps > 0 ? Settings.DownloadLinkMbps : double.NaN;
        UpMbps.Value = Settings.UploadLinkMbps > 0 ? Settings.UploadLinkMbps : double.NaN;
        _loading = false;

        // The app list and the status are drawn at once rather than waiting two seconds for the
        // first tick.
        ShowApps();
        ShowStatus();
        _timer.Start();
    }

    // ---- Live status ---------------------------------------------------

    private void ShowStatus()
    {
        // The status is fetched anew on each call and is not cached.
        var status = Services.SluiceServices.Priority();
        // Only InForce and NeedsLineSpeed get their own colour. Paused, Waiting and any other state
        // show as informational.
        Status.Severity = status.State switch
        {
            Core.Limits.PriorityState.InForce => InfoBarSeverity.Success,
            Core.Limits.PriorityState.NeedsLineSpeed => InfoBarSeverity.Warning,
            _ => InfoBarSeverity.Informational,
        };
        // Any state not named here, including one added later, reads "Not in use".
        Status.Title = status.State switch
        {
            Core.Limits.PriorityState.InForce => "Prioritising",
            Core.Limits.PriorityState.NeedsLineSpeed => "Line speed needed",
            Core.Limits.PriorityState.Paused => "Paused",
            Core.Limits.PriorityState.Waiting => "Ready",
            _ => "Not in use",
        };
        Status.Message = status.Text;
    }

    // ---- Apps ----------------------------------------------------------

    private void ShowApps()
    {
        // The list is rebuilt from scratch on each call, so rows never go stale after an add or a
        // remove.
        AppList.Children.Clear();
        Empty.Visibility = Settings.PriorityApps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Running app keys go into a set, so each row's running check is one lookup and the
        // service is asked only once per rebuild.
        var running = Services.SluiceServices.Priority().Running.Select(a => a.Key)
            .ToHashSet();
        // Rows are sorted by display name using the current culture and ignoring case. For
        // example, "alpha" comes before "Beta".
        foreach (var app in Settings.PriorityApps.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            AppList.Children.Add(Row(app, running.Contains(app.Key)));
    }

    /// <summary>
    /// If the resource key is missing, the brush falls back to transparent instead of throwing.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Brush(string key)
        => Application.Current.Resources.TryGetValue(key, out var b) ? (Microsoft.UI.Xaml.Media.Brush)b
           : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// Builds one row as a three-column grid: a fixed icon, the name and path in the stretching
    /// middle column, and a Remove button.
    /// </summary>
    private Border Row(Core.Rules.AppRef app, bool running)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = app.DisplayName,
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
        });
        // The caption shows the app's path, or its Key when ExePath is null. A running app with a
        // null path and key "k" reads "k  ·  running".
        text.Children.Add(new TextBlock
        {
            Text = (app.ExePath ?? app.Key) + (running ? "  ·  running" : ""),
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = Brush("TextFillColorSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var bolt = new FontIcon
        {
            Glyph = char.ConvertFromUtf32(0xE735),
            FontSize = 16,
            Foreground = Services.Theming.PriorityEdge,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var remove = new Button { Content = "Remove", VerticalAlignment = VerticalAlignment.Center };
        // The lambda captures this row's app, so each button removes its own entry.
        remove.Click += (_, _) => Remove(app);

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(bolt);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Grid.SetColumn(remove, 2);
        grid.Children.Add(remove);

        // A colour stripe and a tint, so the colour meaning travels with the row.
        return new Border
        {
            Child = grid,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(6),
            Background = Services.Theming.PriorityTint,
            BorderBrush = Services.Theming.PriorityEdge,
            BorderThickness = new Thickness(3, 0, 0, 0),
        };
    }

    private void Remove(Core.Rules.AppRef app)
    {
        // The match is by Key, so every entry sharing that key is removed, not just this instance.
        Settings.PriorityApps.RemoveAll(a => a.Key == app.Key);
        Services.SluiceServices.Log.Log("Settings", $"{app.DisplayName} is no longer prioritised.");
        // Changed rebuilds the list, which is what makes the clicked row disappear.
        Changed();
    }

    private async void OnAddClick(object sender, RoutedEventArgs e)
    {
        // Offer every app Sluice has seen using the network, not just the ones already
        // running.
        var apps = RuleEditor.KnownApps(Settings.PriorityApps);
        var picker = RuleEditor.AppPicker(apps, Settings.PriorityApps);
        picker.ListHeight = 300;

        var panel = new StackPanel { Spacing = 8, MinWidth = 460 };
        panel.Children.Add(new TextBlock
        {
            Text = "Tick every app that should come first. Apps appear here once Sluice "
                 + "has seen them use the network.",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(picker);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Priority apps",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel, or closing the dialog any other way, returns here and leaves the settings
        // untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var picked = RuleEditor.Picked(picker);
        // The differences are worked out before the assignment below, since both lists would be
        // empty afterwards. If the current apps are {A, B} and the picked ones are {B, C}, then
        // added is [C] and gone is [A].
        var added = picked.Where(p => Settings.PriorityApps.All(a => a.Key != p.Key))
                          .Select(a => a.DisplayName).ToList();
        var gone = Settings.PriorityApps.Where(a => picked.All(p => p.Key != a.Key))
                           .Select(a => a.DisplayName).ToList();

        // The picked list replaces the stored one wholesale, so unticking an app removes it.
        Settings.PriorityApps = picked;
        if (added.Count > 0)
            Services.SluiceServices.Log.Log("Settings", $"Prioritised: {string.Join(", ", added)}.");
        if (gone.Count > 0)
            Services.SluiceServices.Log.Log("Settings", $"No longer prioritised: {string.Join(", ", gone)}.");
        Changed();
    }

    // ---- Strength and link speed ---------------------------------------

    private void OnStrengthChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and casting that would give a strength
        // that does not exist.
        if (_loading || Strength.SelectedIndex < 0) return;
        Settings.PriorityStrength = (Core.Limits.PriorityStrength)Strength.SelectedIndex;
        Services.SluiceServices.Log.Log("Settings",
            $"Prioritise set to {Core.Limits.PriorityPlanner.Describe(Settings.PriorityStrength)}.");
        Changed();
    }

    private void OnLinkSaveClick(object sender, RoutedEventArgs e)
    {
        // A NumberBox holds NaN when it is empty, so both an empty box and a zero or negative
        // speed are rejected, and nothing is saved.
        if (double.IsNaN(DownMbps.Value) || double.IsNaN(UpMbps.Value)
            || DownMbps.Value <= 0 || UpMbps.Value <= 0)
        {
            LinkMessage.Text = "Enter both speeds.";
            return;
        }
        // Saving goes through the view model rather than writing Settings directly.
        Services.SluiceServices.ViewModel.SetLinkSpeed(DownMbps.Value, UpMbps.Value);
        LinkMessage.Text = "Saved.";
        Changed();
    }

    /// <summary>
    /// Every edit ends here. The services are notified and the priority refreshed first, then the
    /// list and the status are redrawn, so the redraw reads the new state.
    /// </summary>
    private void Changed()
    {
        // One chokepoint, so the live status is never stale.
        Services.SluiceServices.SettingsChanged();
        Services.SluiceServices.ViewModel.RefreshPriority();
        ShowApps();
        ShowStatus();
    }
}
