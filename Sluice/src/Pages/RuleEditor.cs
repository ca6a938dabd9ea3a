/*
 * Builds and runs a modal dialog that edits a copy of a rule. EditAsync deep-copies the rule
 * through JSON and collects candidate apps with KnownApps. It then builds a name box, a section
 * for the rule's kind (day toggles and times, a trigger-app picker, or a quota and period), the
 * target-app choice and a strength slider. Controls for the other kinds stay null, and the Save
 * handler checks for null to decide which fields to write back. Save copies the control values
 * into the copy and runs Validate, which either blocks closing with a message or lets the dialog
 * return the copy.
 */
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Sluice.Core.Rules;
using Sluice.Services;
using static Sluice.Ui;
using Windows.Foundation;

namespace Sluice.Pages;

/// The sheet for creating or editing a rule. All three kinds share the part that matters:
/// which apps a rule is about — every app, or only those you choose — and how hard to fight
/// when the rule bites (the same speed ladder manual limits use).
/// It works on a copy, so Cancel leaves a stored rule untouched, and validates before closing.
internal static class RuleEditor
{
    /// Apps named in one place are useful answers everywhere else — the limiter learns app
    /// names as they connect, so a schedule can pick from yesterday's apps instead of making
    /// you type an exe path.
    static List<AppRef> KnownApps(RuleSetting rule) =>
        KnownApps(rule.Apps.Concat(rule.TriggerApps));

    /// The union of the stored apps and the ones in `named`, alphabetical.
    internal static List<AppRef> KnownApps(IEnumerable<AppRef> named)
    {
        // Stored apps are projected into new AppRef instances, so the returned list can be added
        // to and sorted without touching the database's own objects.
        var apps = SluiceServices.Database.KnownApps()
            .Select(a => new AppRef { Key = a.Key, ExePath = a.ExePath, DisplayName = a.DisplayName })
            .ToList();
        // Entries are matched by Key only. A named app whose Key is already stored is dropped in
        // favour of the stored entry. Duplicates within `named` collapse too, because `apps` grows
        // as entries are added.
        foreach (var app in named)
        {
            if (apps.All(a => a.Key != app.Key))
            {
                apps.Add(app);
            }
        }

        // The sort is culture-aware and ignores case, so "chrome" and "Chrome" sort together
        // instead of splitting into separate uppercase and lowercase runs.
        return apps.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// DayOfWeek numbers Sunday as 0. This array fixes the on-screen toggle order to run Monday
    /// through Sunday, independent of the enum's values.
    /// </summary>
    static readonly DayOfWeek[] WeekOrder =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday
        , DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    ];

    /// A fresh, sensible starting point for a new rule of this kind.
    public static RuleSetting NewRule(RuleKind kind) => kind switch
    {
        RuleKind.Priority => new RuleSetting { Kind = kind, Name = "Calls come first", AllApps = true, Step = 4 },

        RuleKind.DataCap => new RuleSetting { Kind = kind, Name = "Daily data cap", AllApps = true, Step = 0, CapGigabytes = 5 },

        _ => new RuleSetting
        {
            Kind = kind, Name = "Work hours", Step = 3,
        },
    };

    /// Shows the editor. Returns the edited rule, or null if the user cancels.
    public static async Task<RuleSetting?> EditAsync(XamlRoot root, RuleSetting original, bool isNew)
    {
        // A deep copy, through the same JSON the store uses — so what comes out is exactly
        // what would have been persisted.
        var rule = JsonSerializer.Deserialize<RuleSetting>(JsonSerializer.Serialize(original))!;
        // One list feeds both the trigger picker and the target picker. It includes the rule's own
        // apps even if the database no longer knows them, so existing selections still appear.
        var apps = KnownApps(rule);

        var stack = new StackPanel { Spacing = 14, MinWidth = 460 };

        var name = new TextBox { Header = "Name", Text = rule.Name };
        stack.Children.Add(name);

        // The when-part, which is the thing that actually differs between the three.
        var dayToggles = new List<ToggleButton>();
        // These stay null unless their kind's section is built below. The Save handler relies on
        // that to write back only the fields of this rule's kind.
        TimePicker? start = null, end = null;
        AppPickerView? triggers = null;
        NumberBox? cap = null;
        ComboBox? period = null;

        // The switch has no default arm, so a kind not listed here gets no when-section. The rest
        // of the dialog still appears.
        switch (rule.Kind)
        {
            case RuleKind.Schedule:
                var days = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                foreach (var day in WeekOrder)
                {
                    // The label is the first three letters of the enum name, e.g. Wednesday
                    // becomes "Wed". Tag carries the DayOfWeek itself, which Save casts back when
                    // collecting checked days.
                    var toggle = new ToggleButton
                    {
                        Content = day.ToString()[..3], IsChecked = rule.Days.Contains(day), Tag = day,
                        MinWidth = 52,
                    };
                    dayToggles.Add(toggle);
                    days.Children.Add(toggle);
                }

                stack.Children.Add(Labelled("Days", days));

                // Stored minutes since midnight become a TimeSpan, e.g. 540 shows as 09:00.
                // MinuteIncrement limits choices to quarter hours.
                start = new TimePicker
                {
                    Header = "From", ClockIdentifier = "24HourClock"
                    , MinuteIncrement = 15, Time = TimeSpan.FromMinutes(rule.StartMinute),
                };
                end = new TimePicker
                {
                    Header = "Until", ClockIdentifier = "24HourClock"
                    , MinuteIncrement = 15, Time = TimeSpan.FromMinutes(rule.EndMinute),
                };
                var times = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
                times.Children.Add(start);
                times.Children.Add(end);
                stack.Children.Add(times);

                // A genuinely common case, and otherwise an easy surprise: 22:00 until 06:00
                // wraps past midnight rather than being empty.
                stack.Children.Add(
                    Hint("An end before the start runs past midnight (e.g. 22:00 until 06:00)."));
                break;

            case RuleKind.Priority:
                // The picker starts with the rule's current trigger apps selected. It is read back
                // on Save only because `triggers` is non-null for this kind.
                triggers = AppPicker(apps, rule.TriggerApps);
                stack.Children.Add(Labelled("While any of these apps is running", triggers));
                break;

            case RuleKind.DataCap:
                // GB rather than bytes — nobody thinks in the smaller number.
                cap = new NumberBox
                {
                    Header = "Quota (GB)", Value = rule.CapGigabytes, Minimum = 0.1, Maximum = 100000
                    , SmallChange = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact, Width = 160
                    ,
                };
                // The index is cast to and from CapPeriod. The item order Day, Week, Month must
                // therefore match CapPeriod's numeric values, or a saved period will change
                // meaning.
                period = new ComboBox
                {
                    Header = "Per", Width = 160, ItemsSource = new[] { "Day", "Week", "Month" }
                    , SelectedIndex = (int)rule.Period,
                };
                var amount = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
                amount.Children.Add(cap);
                amount.Children.Add(period);
                stack.Children.Add(amount);

                stack.Children.Add(
                    Hint("Counts downloads and uploads together. Weeks start on Monday; usage resets at midnight."));
                break;
        }

        // Which apps the limits apply to. For priority this is "what gets limited" — the
        // priority apps themselves are never limited by their own rule.
        var everyApp = new RadioButton
        {
            Content = rule.Kind == RuleKind.Priority ? "Every other app" : "Every app", GroupName = "targets"
            , IsChecked = rule.AllApps,
        };
        var onlySome = new RadioButton
            { Content = "Only these apps", GroupName = "targets", IsChecked = !rule.AllApps };
        // The target picker is built for every kind. For priority rules the trigger apps are
        // chosen separately above.
        var targets = AppPicker(apps, rule.Apps);
        // Only one radio button in the "targets" group can be checked. These handlers keep the
        // picker usable only while "Only these apps" is selected.
        targets.IsEnabled = !rule.AllApps;
        onlySome.Checked += (_, _) => targets.IsEnabled = true;
        everyApp.Checked += (_, _) => targets.IsEnabled = false;

        var scope = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        scope.Children.Add(everyApp);
        scope.Children.Add(onlySome);
        var scopeStack = new StackPanel { Spacing = 6 };
        scopeStack.Children.Add(scope);
        scopeStack.Children.Add(targets);
        stack.Children.Add(Labelled(rule.Kind == RuleKind.DataCap ? "Counts and limits" : "Limits", scopeStack));

        // Strength. Same ladder the manual limits use, so a rule never invents a kind of cap
        // of its own.
        var stepLabel = new TextBlock
        {
            Text = Ladder.Describe(rule.Step), VerticalAlignment = VerticalAlignment.Center, MinWidth = 150
        };
        // The slider spans steps 0 to 9. A stored step above 9 is shown as 9 and is saved as 9 if
        // the user presses Save.
        var step = new Slider
        {
            Minimum = 0, Maximum = 9, StepFrequency = 1, SnapsTo = SliderSnapsTo.StepValues
            , Value = Math.Min(rule.Step, 9), Width = 280
            , ThumbToolTipValueConverter = (Microsoft.UI.Xaml.Data.IValueConverter)Application.Current.Resources["StepLabelConverter"],
        };
        // The label text is recomputed from the integer step on every move, so it always describes
        // the snapped value.
        step.ValueChanged += (_, e) => stepLabel.Text = Ladder.Describe((int)e.NewValue);
        var strength = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        strength.Children.Add(step);
        strength.Children.Add(stepLabel);
        stack.Children.Add(Labelled(rule.Kind == RuleKind.DataCap ? "Once the quota is used, limit to" : "Limit to", strength));

        // The error text stays hidden until a Save attempt fails validation.
        var error = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"]
            , Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap
        };
        stack.Children.Add(error);

        // The ScrollViewer caps the dialog's height so long app lists scroll. Its right padding
        // keeps the scrollbar off the controls.
        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = (isNew ? "New " : "Edit ") + (rule.Kind switch
            {
                RuleKind.Priority => "priority app rule",
                RuleKind.DataCap => "data cap",
                _ => "schedule",
            }),
            Content = new ScrollViewer { Content = stack, MaxHeight = 560, Padding = new Thickness(0, 0, 16, 0) },
            PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
        };
        // Each Save click rewrites the copy from the current controls, so a failed attempt
        // followed by edits validates the latest state. The original rule is never touched.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            rule.Name = name.Text.Trim();
            rule.AllApps = everyApp.IsChecked == true;
            // Choosing every app clears the list, so apps picked earlier in the target picker are
            // discarded rather than kept hidden.
            rule.Apps = rule.AllApps ? [] : Picked(targets);
            rule.Step = (int)step.Value;
            // Both pickers exist only for schedule rules, so days and times are written back only
            // for that kind.
            if (start != null && end != null)
            {
                rule.Days = dayToggles
                    .Where(t => t.IsChecked == true)
                    .Select(t => (DayOfWeek)t.Tag!)
                    .ToList();
                // A picked time becomes minutes since midnight, e.g. 22:00 gives 1320 and 06:00
                // gives 360. An end below the start is the past-midnight case.
                rule.StartMinute = (int)start.Time.TotalMinutes;
                rule.EndMinute = (int)end.Time.TotalMinutes;
            }

            if (triggers != null)
            {
                // Trigger apps are replaced with the picker's contents. Validate later rejects an
                // empty list.
                rule.TriggerApps = Picked(triggers);
            }

            if (cap != null && period != null)
            {
                // A cleared NumberBox reports NaN. Mapping it to 0 lets Validate reject it with
                // the quota message instead of storing NaN.
                rule.CapGigabytes = double.IsNaN(cap.Value) ? 0 : cap.Value;
                // SelectedIndex is -1 when nothing is selected. Clamping it to 0 makes that case
                // save as the first period.
                rule.Period = (CapPeriod)Math.Max(0, period.SelectedIndex);
            }

            // Validate runs on the copy only after every field of this kind has been written, so
            // its checks see the full edited state.
            var problem = Validate(rule);
            if (problem != null)
            {
                error.Text = problem;
                error.Visibility = Visibility.Visible;
                // Cancelling the click keeps the dialog open with the message shown. The user can
                // correct the input and press Save again.
                args.Cancel = true;
            }
        };

        // Only a Save that passed validation yields the copy. Cancel, or closing the dialog any
        // other way, returns null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? rule : null;
    }

    /// The reason a rule can't be saved as it stands, or null.
    internal static string? Validate(RuleSetting rule) => rule.Kind switch
    {
        _ when string.IsNullOrWhiteSpace(rule.Name) => "Give the rule a name.",

        _ when !rule.AllApps && rule.Apps.Count == 0 => "Pick at least one app to limit, or choose every app.",

        RuleKind.Schedule when rule.Days.Count == 0 => "Pick at least one day.",

        RuleKind.Priority when rule.TriggerApps.Count == 0 => "Pick the app that should come first.",

        RuleKind.Priority when !rule.AllApps && rule.Apps.Any(a => rule.TriggerApps.Any(t => t.Key == a.Key)) =>
            "An app can't be both the priority app and one that gets limited.",

        RuleKind.DataCap when rule.CapGigabytes <= 0 => "Enter a quota above zero.",

        _ => null,
    };

    /// <summary>
    /// Stacks a caption above a control, so each section of the sheet reads as a label followed by
    /// its input.
    /// </summary>
    static StackPanel Labelled(string label, UIElement content)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = label });
        stack.Children.Add(content);
        return stack;
    }

    /// <summary>
    /// Hints reuse the app's caption style and secondary text colour, so they read as notes rather
    /// than fields.
    /// </summary>
    static TextBlock Hint(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
        , Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
    };

    /// The picker for a set of apps.
    internal static AppPickerView AppPicker(List<AppRef> apps, List<AppRef> selected) => new(apps, selected);

    /// What a picker currently holds.
    internal static List<AppRef> Picked(AppPickerView picker) => picker.Picked;
}
