/*
 * Fills the About page on navigation: it sets the tagline and a Major.Minor.Build version read
 * from the app assembly, then appends a subtitle heading and a rendered body for each
 * HelpContent.About section to the Sections panel.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Sluice.Pages;

/// <summary>
/// What the app is and which version runs, followed by the help sections
/// (<see cref="HelpContent"/>) - one wording for both.
/// </summary>
public sealed partial class AboutPage : Page
{
    public AboutPage() => InitializeComponent();

    /// <inheritdoc/>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        Tagline.Text = "Every app's bandwidth - seen, limited, protected.";
        var version = typeof(App).Assembly.GetName().Version;
        // If the version is null, the text reads "Version .." and nothing throws; the revision
        // number is never shown.
        VersionText.Text = $"Version {version?.Major}.{version?.Minor}.{version?.Build}";

        foreach (var section in HelpContent.About)
        {
            var block = new StackPanel { Spacing = 8 };
            block.Children.Add(new TextBlock
            {
                Text = section.Heading,
                Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            });
            block.Children.Add(HelpContent.Render(section));
            Sections.Children.Add(block);
        }
    }
}
