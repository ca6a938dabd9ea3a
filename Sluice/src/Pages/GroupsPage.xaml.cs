/*
 * Builds the groups page in code and keeps it in step with Settings.Groups. ShowGroups rebuilds
 * one card per group and records each card's rate TextBlock in _rates under the group's Id.
 * ShowRates fills those blocks from the latest per-app rates, after each rebuild and on every
 * one-second timer tick. Slider moves change a group's step in place and save. Edit and delete
 * change the groups list through dialogs and then call Changed, which saves and rebuilds the cards
 * so _rates matches the list again.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Sluice.Core.Limits;
using Sluice.Core.Settings;
using Sluice.Core.Traffic;
using Sluice.Services;

namespace Sluice.Pages;

/// <summary>
/// Several apps, one limit between them.
/// </summary>
public sealed partial class GroupsPage : Page
{
    /// <summary>
    /// DispatcherTimer raises Tick on the UI thread, so ShowRates can set TextBlock text directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Holds group Id to rate TextBlock. ShowGroups clears and refills it, so entries never refer
    /// to cards that were removed.
    /// </summary>
    private readonly Dictionary<Guid, TextBlock> _rates = [];

    public GroupsPage()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => ShowRates();
        // Stops rate polling once the page leaves the tree; OnNavigatedTo starts it again.
        Unloaded += (_, _) => _timer.Stop();
    }

    private static SluiceSettings Settings => SluiceServices.Settings;

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        ShowGroups();
        _timer.Start();
    }

    /// <summary>
    /// A missing theme key gives a transparent brush instead of an exception.
    /// </summary>
    private static Brush Brush(string key) =>
        Application.Current.Resources.TryGetValue(key, out var value)
            ? (Brush)value
            : new SolidColorBrush(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// Unlike Brush there is no fallback: a missing key or a value that is not a Style fails here.
    /// </summary>
    private static Style Named(string key) => (Style)Application.Current.Resources[key];

    private void ShowGroups()
    {
        GroupList.Children.Clear();
        _rates.Clear();
        foreach (var group in Settings.Groups)
        {
            GroupList.Children.Add(Card(group));
        }

        Empty.Visibility = Settings.Groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The warning appears only when limits are off and at least one group exists. With limits
        // off and no groups, only the Empty panel shows.
        Paused.IsOpen = !Settings.LimitsEnabled && Settings.Groups.Count > 0;
        // Fills the new rate blocks straight away, so they are not blank until the next tick.
        ShowRates();
    }

    private Border Card(AppGroup group)
    {
        var title = new TextBlock { Text = group.Name, Style = Named("SubtitleTextBlockStyle") };
        var members = new TextBlock
        {
            Text = group.Apps.Count == 0
                ? "No apps yet - choose Edit to add some."
                : string.Join(", ", group.Apps.Select(a => a.DisplayName)),
            TextWrapping = TextWrapping.Wrap,
            Style = Named("CaptionTextBlockStyle"),
            Foreground = Brush("TextFillColorSecondaryBrush"),
        };
        var rate = new TextBlock { Style = Named("CaptionTextBlockStyle"), Foreground = Brush("AccentTextFillColorPrimaryBrush") };
        // Lets ShowRates find this card's rate line by group Id.
        _rates[group.Id] = rate;

        var edit = new Button { Content = "Edit" };
        // The handlers capture this group object, so Edit changes the instance held in
        // Settings.Groups.
        edit.Click += async (_, _) => await EditAsync(group, isNew: false);
        var delete = new Button { Content = "Delete" };
        delete.Click += async (_, _) => await DeleteAsync(group);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
        buttons.Children.Add(edit);
        buttons.Children.Add(delete);

        var icon = new FontIcon { Glyph = char.ConvertFromUtf32(0xE902), FontSize = 20, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0) };
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(title);
        text.Children.Add(members);
        text.Children.Add(rate);

        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(icon);
        header.Children.Add(text);
        Grid.SetColumn(text, 1);
        header.Children.Add(buttons);
        Grid.SetColumn(buttons, 2);

        var label = new TextBlock { Text = Ui.Ladder.Describe(group.Step), VerticalAlignment = VerticalAlignment.Center, MinWidth = 200 };
        // Steps run 0 to 10 in whole numbers; Ladder.Describe turns each step into the label text.
        // Value is set in the initializer before ValueChanged is hooked up, so building the card
        // does not save anything.
        var slider = new Slider
        {
            Minimum = LimitSteps.Blocked,
            Maximum = LimitSteps.Unlimited,
            StepFrequency = 1,
            SnapsTo = SliderSnapsTo.StepValues,
            Value = group.Step,
            ThumbToolTipValueConverter = (Microsoft.UI.Xaml.Data.IValueConverter)Application.Current.Resources["StepLabelConverter"],
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(slider, $"{group.Name} limit");
        slider.ValueChanged += (_, e) =>
        {
            // If the rounded value equals the stored step, nothing is logged or saved. For
            // example, a value of 4.0 when Step is already 4 returns early.
            var step = (int)Math.Round(e.NewValue);
            if (step == group.Step)
            {
                return;
            }
            group.Step = step;
            label.Text = Ui.Ladder.Describe(step);
            SluiceServices.Log.Log("Settings", $"Group \"{group.Name}\" limited to {Ui.Ladder.Describe(step)}.");
            // Saves without going through Changed, so the card is not rebuilt in the middle of a
            // drag.
            SluiceServices.SettingsChanged();
        };
        var limit = new Grid { ColumnSpacing = 16 };
        limit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        limit.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        limit.Children.Add(slider);
        Grid.SetColumn(label, 1);
        limit.Children.Add(label);

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(header);
        stack.Children.Add(limit);
        return new Border { Style = Named("Card"), Child = stack };
    }

    private void ShowRates()
    {
        // Sums the rates of the apps whose keys are in the group. For example, if the group holds
        // A and B, and A is at 100 B/s down and B at 50 B/s down, the card shows 150. An app with
        // no rate entry adds nothing. A group with no registered block is skipped.
        var rates = SluiceServices.LatestRates();
        foreach (var group in Settings.Groups)
        {
            if (!_rates.TryGetValue(group.Id, out var box))
            {
                continue;
            }
            var keys = group.Apps.Select(a => a.Key).ToHashSet();
            var down = rates.Where(r => keys.Contains(r.App.Key)).Sum(r => r.DownBytesPerSecond);
            var up = rates.Where(r => keys.Contains(r.App.Key)).Sum(r => r.UpBytesPerSecond);
            box.Text = "Now: ↓ " + RateFormat.Format(down) + "   ↑ " + RateFormat.Format(up);
        }
    }

    /// <summary>
    /// A new group starts with an empty name and step 5. It joins Settings.Groups only if the
    /// dialog is saved.
    /// </summary>
    private async void OnNewClick(object sender, RoutedEventArgs e) =>
        await EditAsync(new AppGroup { Name = "", Step = 5 }, isNew: true);

    /// <summary>
    /// The name box and the picker are separate controls, so Cancel leaves the group untouched.
    /// Checks run in PrimaryButtonClick, and setting args.Cancel keeps the dialog open to show the
    /// problem.
    /// </summary>
    private async Task EditAsync(AppGroup group, bool isNew)
    {
        var name = new TextBox { Header = "Name", Text = group.Name, PlaceholderText = "e.g. Downloaders, Games, Work" };
        var picker = RuleEditor.AppPicker(RuleEditor.KnownApps(group.Apps), group.Apps);
        picker.ListHeight = 300;
        var error = new TextBlock { Foreground = Brush("SystemFillColorCriticalBrush"), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };

        var stack = new StackPanel { Spacing = 12, MinWidth = 460 };
        stack.Children.Add(name);
        stack.Children.Add(new TextBlock { Text = "Apps in this group" });
        stack.Children.Add(picker);
        stack.Children.Add(error);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = isNew ? "New group" : "Edit group",
            Content = stack,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Checks run in this order: blank name, then duplicate name, then no apps ticked. The
            // duplicate check trims the input, ignores case under the current culture, and skips
            // this group's own Id. So renaming a group to its own name passes, but typing " games
            // " when "Games" exists fails.
            var problem = string.IsNullOrWhiteSpace(name.Text)
                ? "Give the group a name."
                : Settings.Groups.Any(g => g.Id != group.Id && string.Equals(g.Name, name.Text.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    ? "There's already a group with that name."
                    : RuleEditor.Picked(picker).Count == 0
                        ? "Tick at least one app."
                        : null;
            if (problem is not null)
            {
                error.Text = problem;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Runs only after a successful save. For an existing group, this changes the object
        // already in Settings.Groups.
        group.Name = name.Text.Trim();
        group.Apps = RuleEditor.Picked(picker);
        if (isNew)
        {
            Settings.Groups.Add(group);
        }

        SluiceServices.Log.Log("Settings", $"Group \"{group.Name}\" {(isNew ? "created" : "changed")}: {string.Join(", ", group.Apps.Select(a => a.DisplayName))}.");
        Changed();
    }

    private async Task DeleteAsync(AppGroup group)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Delete \"{group.Name}\"?",
            Content = "Its apps stay as they are; only the group and its shared limit go.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // Matches by Id rather than by reference, removing every group that carries this Id.
        Settings.Groups.RemoveAll(g => g.Id == group.Id);
        SluiceServices.Log.Log("Settings", $"Group \"{group.Name}\" deleted.");
        Changed();
    }

    private void Changed()
    {
        // Order matters: settings are saved and priority is refreshed before the cards are rebuilt
        // from the updated list.
        SluiceServices.SettingsChanged();
        SluiceServices.ViewModel.RefreshPriority();
        ShowGroups();
    }
}
