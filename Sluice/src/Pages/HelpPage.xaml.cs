/*
 * Shows the help topics as a column of expanders, one for each HelpContent.Help section, and
 * filters them as the search text changes. OnNavigatedTo builds the expanders into the Topics
 * panel and records each one with its section in _topics, which the search handler then walks.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace Sluice.Pages;

/// <summary>Sluice's searchable help, one expandable section per topic.</summary>
[SuppressMessage("Style", "IDE0060")]
public sealed partial class HelpPage : Page
{
    private readonly List<(HelpSection Section, Expander Panel)> _topics = new();

    public HelpPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        foreach (var section in HelpContent.Help)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            header.Children.Add(new FontIcon { Glyph = section.Glyph, FontSize = 16, Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"] });
            header.Children.Add(new TextBlock { Text = section.Heading, Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] });

            // Only the first topic starts expanded, because _topics is still empty while it is
            // being built.
            var panel = new Expander { Header = header, Content = HelpContent.Render(section), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, IsExpanded = _topics.Count == 0 };
            _topics.Add((section, panel));
            Topics.Children.Add(panel);
        }
    }

    private void OnSearchChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        var query = Search.Text.Trim();
        foreach (var (section, panel) in _topics)
        {
            // An empty query matches every section. Otherwise the heading and each body string are
            // searched ignoring case, so "qos" matches sections that mention QoS.
            var match = query.Length == 0 || section.Heading.Contains(query, StringComparison.CurrentCultureIgnoreCase) || section.Body.Any(b => b.Contains(query, StringComparison.CurrentCultureIgnoreCase));
            panel.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            // Clearing the query leaves expansion alone, so sections stay as the user or the last
            // search left them.
            if (query.Length > 0)
                panel.IsExpanded = match;
        }
    }
}
