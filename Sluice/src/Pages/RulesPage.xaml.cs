/*
 * Shows the saved traffic rules as cards, marking which ones the rule engine currently has in
 * force and, for enabled data caps, how much of the cap is used. The add, edit, delete and toggle
 * handlers change the settings rule list in place and then call Saved. Saved logs the change,
 * signals that settings changed and rebuilds the list through Load. Load runs on every navigation
 * to the page and after every save, so the cards are rebuilt from scratch rather than updated one
 * by one.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Core.Rules;
using Sluice.Services;

namespace Sluice.Pages;

public sealed partial class RulesPage : Page
{
    public RulesPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e) => Load();

    void Load()
    {
        // Ids of the rules the engine has in force; a rule saved in settings but absent from this
        // set is shown as inactive.
        var active = SluiceServices.Rules.ActiveRules.Select(a => a.Rule.Id).ToHashSet();
        RuleList.ItemsSource     = SluiceServices.Settings.Rules.Select(r => new RuleItem(r, active.Contains(r.Id), Extra(r))).ToList();
        Empty.Visibility         = SluiceServices.Settings.Rules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The warning opens when either the licence denies access or limits are switched off.
        LicenceNote.IsOpen       = !SluiceServices.License.HasAccess || !SluiceServices.Settings.LimitsEnabled;
    }

    static string? Extra(RuleSetting rule)
    {
        // Only enabled data-cap rules get a usage line; every other rule gets null.
        if (rule.Kind != RuleKind.DataCap || !rule.Enabled) return null;
        return $"{RuleEngine.FormatBytes(SluiceServices.Rules.CapUsage(rule.Id))} of {RuleEngine.FormatBytes(rule.CapBytes)} used this {RuleEngine.PeriodWord(rule.Period)}";
    }

    public static Brush StatusBrush(bool active, bool enabled) =>
        (Brush)Application.Current.Resources[active && enabled ? "AccentFillColorDefaultBrush" : "ControlFillColorSecondaryBrush"];

    public static Brush StatusForeground(bool active, bool enabled) =>
        (Brush)Application.Current.Resources[active && enabled ? "TextOnAccentFillColorPrimaryBrush" : "TextFillColorSecondaryBrush"];

    async void OnAddClick(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag must exactly name a RuleKind member, or Enum.Parse throws.
        var kind = Enum.Parse<RuleKind>((string)((FrameworkElement)sender).Tag!);
        var rule = await RuleEditor.EditAsync(XamlRoot, RuleEditor.NewRule(kind), isNew: true);
        // A null result means the editor was cancelled, so nothing is added or saved.
        if (rule is null) return;

        SluiceServices.Settings.Rules.Add(rule);
        Saved($"Rule \"{rule.Name}\" added: {RuleEngine.Describe(rule, Ui.Ladder)}.");
    }

    async void OnEditClick(object sender, RoutedEventArgs e)
    {
        var item   = (RuleItem)((FrameworkElement)sender).Tag!;
        var edited = await RuleEditor.EditAsync(XamlRoot, item.Rule, isNew: false);
        if (edited is null) return;

        var list = SluiceServices.Settings.Rules;
        // Replacing the original object at its own index keeps the rule order; this needs
        // item.Rule to still be in the list, since IndexOf returns -1 otherwise.
        list[list.IndexOf(item.Rule)] = edited;
        Saved($"Rule \"{edited.Name}\" changed: {RuleEngine.Describe(edited, Ui.Ladder)}.");
    }

    async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var item   = (RuleItem)((FrameworkElement)sender).Tag!;
        var result = await new ContentDialog
        {
            XamlRoot           = XamlRoot,
            Title              = "Delete this rule?",
            Content            = $"\"{item.Name}\" will stop applying straight away.",
            PrimaryButtonText  = "Delete",
            CloseButtonText    = "Cancel",
            DefaultButton      = ContentDialogButton.Close
        }.ShowAsync();

        if (result != ContentDialogResult.Primary) return;

        SluiceServices.Settings.Rules.Remove(item.Rule);
        Saved($"Rule \"{item.Name}\" deleted.");
    }

    void OnEnabledToggled(object sender, RoutedEventArgs e)
    {
        var toggle = (ToggleSwitch)sender;
        // Rebinding after Load sets IsOn from Rule.Enabled and can raise Toggled; when the two
        // already match, returning here keeps that from saving and reloading again.
        if (toggle.Tag is not RuleItem item || item.Rule.Enabled == toggle.IsOn) return;

        item.Rule.Enabled = toggle.IsOn;
        Saved($"Rule \"{item.Name}\" turned {(toggle.IsOn ? "on" : "off")}.");
    }

    // Saving reloads the list, so it must only go through a deliberate,
    // constructive change - never a bare toggle pass reacting to one.
    void Saved(string activity)
    {
        SluiceServices.Log.Log("Rule", activity);
        SluiceServices.SettingsChanged();
        Load();
    }
}
