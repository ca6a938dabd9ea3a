/*
 * Hosts the main navigation shell, and sizes and centres the window for the screen's DPI and work
 * area. Menu selections and outside calls to ShowPage all reach Navigate, which looks up the page
 * type by tag. When the licence denies access and the page is not open while locked, Navigate
 * sends the user to the licence or register page instead. The pane's open state is saved to
 * settings on each change, but only once the constructor has applied the saved state.
 */
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Pages;
using Sluice.Services;

namespace Sluice;

/// <summary>
/// The main dashboard: NavigationView shell with page navigation.
/// </summary>
public sealed partial class DashboardWindow : Window
{
    /// <summary>
    /// Keys must match the Tag values in the XAML menu. Navigate indexes this dictionary directly,
    /// so a tag missing here throws; "bug" and "register" have no menu entry and are reached only
    /// through ShowPage.
    /// </summary>
    private static readonly Dictionary<string, Type> PageTypes = new()
    {
        ["usage"] = typeof(UsagePage),
        ["connections"] = typeof(ConnectionsPage),
        ["firewall"] = typeof(FirewallPage),
        ["rules"] = typeof(RulesPage),
        ["priority"] = typeof(PriorityPage),
        ["groups"] = typeof(GroupsPage),
        ["alerts"] = typeof(AlertsPage),
        ["devices"] = typeof(DevicesPage),
        ["remote"] = typeof(RemotePage),
        ["widget"] = typeof(WidgetPage),
        ["help"] = typeof(HelpPage),
        ["about"] = typeof(AboutPage),
        ["activity"] = typeof(ActivityPage),
        ["appearance"] = typeof(AppearancePage),
        ["settings"] = typeof(SettingsPage),
        ["licence"] = typeof(LicencePage),
        ["updates"] = typeof(UpdatesPage),
        ["bug"] = typeof(BugPage),
        ["register"] = typeof(RegisterPage)
    };

    /// <summary>Pages reachable while the copy is locked: to activate it, change options, or get update/bug help.</summary>
    private static readonly HashSet<string> OpenWhileLocked = ["licence", "settings", "register", "updates", "bug", "help", "about"];

    /// <summary>
    /// Height in unscaled pixels at 96 DPI, multiplied by the window's DPI scale in the
    /// constructor.
    /// </summary>
    private const int MenuHeight = 876;

    public DashboardWindow()
    {
        InitializeComponent();
        // The handle is read before sizing, because GetDpiForWindow needs it.
        Hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        SystemBackdrop = new MicaBackdrop();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "sluice.ico"));

        // Use the tall title bar, as in other native Windows apps.
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;

        // Repaint the caption buttons to contrast with the (possibly themed) title bar behind them.
        Theming.Attach(this, RootGrid, AppTitleBar, PaintCaptionButtons);

        // Restore the last pane state before wiring the toggle handlers, so the restore isn't saved back.
        if (SluiceServices.Settings?.DashboardPaneCollapsed == true)
            Nav.IsPaneOpen = false;
        _paneRestored = true;

        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        // For example, 144 DPI gives a scale of 1.5, so the height becomes 876 × 1.5 = 1314
        // pixels.
        var scale = GetDpiForWindow(Hwnd) / 96.0;
        // Each size is capped at the work area less 40 pixels. On a 1920×1040 work area at scale
        // 1.5, the width is min(1770, 1880) = 1770 and the height is min(1314, 1000) = 1000.
        var width = Math.Min((int)(1180 * scale), area.Width - 40);
        var height = Math.Min((int)(MenuHeight * scale), area.Height - 40);
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumHeight = Math.Min((int)(600 * scale), area.Height - 40);
            presenter.PreferredMinimumWidth = Math.Min((int)(760 * scale), area.Width - 40);
        }
        // Centres the window in the work area. In the example above, x = area.X + (1920 − 1770) /
        // 2 = area.X + 75.
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height));
    }

    /// <summary>The window handle.</summary>
    public nint Hwnd { get; }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>Remembers the pane's open/closed state, so it reopens the way the person left it.</summary>
    private void OnPaneOpenedOrClosed(NavigationView sender, object args)
    {
        // Ignores events raised before the constructor has set _paneRestored, and does nothing
        // when no settings are loaded.
        if (SluiceServices.Settings is not { } settings || !_paneRestored)
            return;

        var collapsed = !sender.IsPaneOpen;
        // Skips the save and the SettingsChanged notice when the stored state already matches.
        if (settings.DashboardPaneCollapsed == collapsed)
            return;

        settings.DashboardPaneCollapsed = collapsed;
        SluiceServices.SettingsChanged.Invoke();
    }

    /// <summary>
    /// False until the constructor has applied the saved pane state; it gates OnPaneOpenedOrClosed.
    /// </summary>
    private bool _paneRestored;

    /// <summary>Selects and navigates to the page with the given tag (e.g. opened from a tray menu item).</summary>
    public void ShowPage(string tag)
    {
        // Pages with no nav entry of their own (Register Now, Report a bug) are reached
        // from elsewhere in the app: navigate there directly and leave the selection alone.
        if (PageTypes.ContainsKey(tag) && !Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>().Any(i => (string?)i.Tag == tag))
        {
            // Clearing the selection raises SelectionChanged with no item, which
            // OnNavSelectionChanged ignores, so the page opens only once, through the Navigate
            // call below.
            Nav.SelectedItem = null;
            Navigate(tag);
            return;
        }

        // A tag that is neither in PageTypes nor on the menu falls back to the first menu item.
        var target = Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>().FirstOrDefault(i => (string?)i.Tag == tag)
                     ?? (NavigationViewItem)Nav.MenuItems[0];

        // Selecting the already-selected entry raises no SelectionChanged, so navigate explicitly.
        if (Nav.SelectedItem == target)
            Navigate((string)target.Tag);
        else
            Nav.SelectedItem = target;
    }

    private void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // A null selection, set by ShowPage, fails this pattern, so it causes no navigation.
        if (args.SelectedItem is NavigationViewItem { Tag: string tag })
            Navigate(tag);
    }

    /// <summary>Paints the minimise, maximise and close buttons so they contrast with the title-bar behind them.</summary>
    private void PaintCaptionButtons(bool darkHeader)
    {
        var bar = AppWindow.TitleBar;
        var foreground = darkHeader ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;

        bar.ButtonForegroundColor = bar.ButtonHoverForegroundColor = bar.ButtonPressedForegroundColor = foreground;
        // Alpha 153 of 255 dims inactive glyphs to about 60 percent. Hover and pressed backgrounds
        // below are 15 and 25 percent tints of the foreground colour.
        bar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(153, foreground.R, foreground.G, foreground.B);

        var clear = Microsoft.UI.Colors.Transparent;
        bar.ButtonBackgroundColor = bar.ButtonInactiveBackgroundColor = clear;
        bar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(38, foreground.R, foreground.G, foreground.B);
        bar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(64, foreground.R, foreground.G, foreground.B);
    }

    /// <summary>
    /// This window is passed as the navigation parameter. A redirect always targets a page in
    /// OpenWhileLocked, so the call through ShowPage ends after one step. For "licence", selecting
    /// its footer item raises SelectionChanged, which calls Navigate again, and that call is
    /// allowed.
    /// </summary>
    private void Navigate(string tag)
    {
        // Navigating to a page a locked copy cannot use shows why instead: the licence page once the trial
        // is registered, the register page otherwise.
        if (SluiceServices.License is not { HasAccess: false } license || OpenWhileLocked.Contains(tag))
            ContentFrame.Navigate(PageTypes[tag], this, new EntranceNavigationTransitionInfo());
        else
            ShowPage(license.Trial.IsRegistered ? "licence" : "register");
    }
}
