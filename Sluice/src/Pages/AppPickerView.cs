/*
 * Shows a searchable list of checkboxes, one per app, and keeps the ticked apps in a key set that
 * outlives each rebuild of the list. Typing in the search box rebuilds the rows from a fixed,
 * pre-sorted app list. Ticking or unticking a row updates the key set and rewrites the summary
 * line beneath the list.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sluice.Core.Rules;
using Sluice.Services;

namespace Sluice.Pages;

/// <summary>
/// Picker: tick the apps, skip the hunting.
/// </summary>
internal sealed class AppPickerView : UserControl
{
    private readonly List<AppRef> _apps;
    /// <summary>
    /// Keys of the ticked apps; each new row reads its starting state from here, so ticks survive
    /// filtering even while a row is hidden.
    /// </summary>
    private readonly HashSet<string> _picked;
    private readonly TextBox _search;
    private readonly ListView _list;
    private readonly TextBlock _summary;

    public AppPickerView(IReadOnlyList<AppRef> apps, IEnumerable<AppRef> selected)
    {
        _picked = selected.Select(a => a.Key).ToHashSet();
        // Ticked apps come first, then the rest by name ignoring case; this order is fixed here,
        // so ticking a box later does not move its row.
        _apps = apps.OrderByDescending(a => _picked.Contains(a.Key)).ThenBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();

        _search = new TextBox { PlaceholderText = "Search apps by name or file", IsSpellCheckEnabled = false };
        _search.TextChanged += delegate { Fill(); };

        _list = new ListView { SelectionMode = ListViewSelectionMode.None, Height = 190, BorderThickness = new Thickness(1), BorderBrush = Brush("CardStrokeColorDefaultBrush"), CornerRadius = new CornerRadius(6) };
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], Foreground = Brush("TextFillColorSecondaryBrush") };

        Content = new StackPanel { Spacing = 6, Children = { _search, _list, _summary } };
        Fill();
        Summarise();
    }

    public double ListHeight
    {
        get => _list.Height;
        set => _list.Height = value;
    }

    /// <summary>The apps that are ticked.</summary>
    public List<AppRef> Picked => _apps.Where(a => _picked.Contains(a.Key)).ToList();

    /// <summary>
    /// Falls back to a transparent brush when the theme resource key is missing, instead of
    /// throwing.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Brush(string key) =>
        Application.Current.Resources.TryGetValue(key, out var value) ? (Microsoft.UI.Xaml.Media.Brush)value : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);

    private void Fill()
    {
        _list.Items.Clear();
        var query = _search.Text.Trim();
        // An empty query shows every app; names match by a culture-aware, case-insensitive search,
        // paths match ordinally, and apps without a path match on name only.
        var shown = _apps.Where(a => query.Length == 0 || a.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) || (a.ExePath?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        foreach (var app in shown) _list.Items.Add(Row(app));
        // Tells an empty app list apart from a query that filters everything out.
        if (shown.Count == 0)
        {
            _list.Items.Add(new TextBlock { Text = _apps.Count == 0 ? "No apps seen yet - let Sluice run for a minute." : $"No apps match \"{query}\".", Foreground = Brush("TextFillColorSecondaryBrush"), Margin = new Thickness(4, 8, 4, 8) });
        }
    }

    private CheckBox Row(AppRef app)
    {
        var label = new StackPanel { Children = { new TextBlock { Text = app.DisplayName } } };
        if (app.ExePath is not null) label.Children.Add(new TextBlock { Text = app.ExePath, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("TextFillColorTertiaryBrush") });
        // IsChecked is set before the handlers are attached, so building a row does not fire
        // Checked.
        var box = new CheckBox { Content = label, IsChecked = _picked.Contains(app.Key), Margin = new Thickness(0, 2, 0, 2) };
        ToolTipService.SetToolTip(box, app.ExePath ?? app.DisplayName);
        box.Checked += delegate { _picked.Add(app.Key); Summarise(); };
        box.Unchecked += delegate { _picked.Remove(app.Key); Summarise(); };
        return box;
    }

    private void Summarise()
    {
        var names = Picked.Select(a => a.DisplayName).ToList();
        // Shows at most six names; with nine ticked, the text lists six and ends with "and 3
        // more".
        _summary.Text = names.Count switch { 0 => "None ticked yet.", <= 6 => $"{names.Count} ticked: {string.Join(", ", names)}", _ => $"{names.Count} ticked: {string.Join(", ", names.Take(6))} and {names.Count - 6} more" };
    }
}
