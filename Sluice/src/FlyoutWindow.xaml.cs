/*
 * Shows a borderless, always-on-top window that lists app and group rows, placed next to the tray
 * icon or the cursor, and turns close requests and click-aways into hides so the one window is
 * reused. Pointer, press and menu state on the list is copied into the shared MainViewModel, which
 * also raises RowsReordered to bring the list back to its top. Menu handlers change lists in
 * SluiceServices.Settings, log the change and call SettingsChanged. Dashboard pages and exit are
 * left to whoever subscribes to DashboardRequested and ExitRequested. Only CloseForExit really
 * closes the window, because it sets _allowClose before calling Close.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sluice.Core.Settings;
using Sluice.Native;
using Sluice.Services;
using Sluice.ViewModels;
using SelroNix.Ui;
using WinRT.Interop;

namespace Sluice;

public sealed partial class FlyoutWindow : Window
{
    /// <summary>
    /// These are device-independent sizes that Place scales by the monitor's DPI. At 144 DPI (scale
    /// 1.5), 392 becomes 588 physical pixels, 12 becomes 18 and 700 becomes 1050, before the
    /// work-area cap.
    /// </summary>
    private const int WidthDip = 392;
    private const int MaxHeightDip = 700;
    private const int MarginDip = 12;

    /// <summary>
    /// The handle is taken once in the constructor and is used only by SetForegroundWindow when the
    /// window is shown.
    /// </summary>
    private readonly IntPtr _hwnd;
    /// <summary>
    /// While this is false, the Closing handler cancels every close and hides instead. It must be
    /// set before Close is called, as CloseForExit does.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// This is null until the first ApplyBackground. The comparison means SystemBackdrop is
    /// replaced only when the setting changes, not on every theme change.
    /// </summary>
    private FlyoutBackground? _background;

    internal MainViewModel ViewModel { get; }

    internal FlyoutWindow(MainViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        _hwnd = WindowNative.GetWindowHandle(this);

        // Scroll back to the top whenever the rows are re-sorted.
        ViewModel.RowsReordered += ScrollListToTop;
        // Listen to handled events too, so presses and moves over a row's controls still count.
        AppList.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => ViewModel.PointerPressed = true), true);
        AppList.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => ViewModel.PointerPressed = false), true);
        AppList.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, _) => ViewModel.LastPointerMoveUtc = DateTime.UtcNow), true);

        // The header band's tint is pinned to the app theme (the flyout's own theme can differ).
        Theming.Attach(this, Root, Header);
        // This runs once now, then on app theme changes and on the root's own ActualThemeChanged,
        // because the Solid colour is chosen from Root.ActualTheme, which can differ from the app
        // theme.
        ApplyBackground();
        Theming.Changed += ApplyBackground;
        // ShowPin copies Header.RequestedTheme onto the pin button, so it runs again on every app
        // theme change to keep the button matching the header band.
        ShowPin();
        Theming.Changed += ShowPin;
        Root.ActualThemeChanged += (_, _) => ApplyBackground();

        // No title bar, and no resizing, maximising or minimising.
        var presenter = OverlappedPresenter.Create();
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        presenter.IsAlwaysOnTop = true;
        AppWindow.SetPresenter(presenter);
        // The arguments are border and then title bar, so the thin window border stays and the
        // title bar is removed.
        presenter.SetBorderAndTitleBar(true, false);

        AppWindow.IsShownInSwitchers = false;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "sluice.ico"));

        // Close hides to tray. Only Exit really closes.
        AppWindow.Closing += (_, args) =>
        {
            if (_allowClose) return;
            args.Cancel = true;
            Hide();
        };

        // Click away dismisses, unless pinned.
        Activated += (_, args) =>
        {
            // The IsVisible check stops the deactivation that follows a Hide from calling Hide a
            // second time, which would move _hiddenAtUtc forward.
            if (args.WindowActivationState == WindowActivationState.Deactivated &&
                AppWindow.IsVisible && !Pinned)
            {
                Hide();
            }
        };
    }

    // ---- Pin ----------------

    private bool Pinned => SluiceServices.Settings.FlyoutPinned;

    private void HideUnlessPinned()
    {
        if (!Pinned) Hide();
    }

    private void OnPinClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The setting is written before ShowPin runs, so the icon and tooltip show the new state.
        SluiceServices.Settings.FlyoutPinned = !Pinned;
        SluiceServices.SettingsChanged();
        ShowPin();
    }

    private void ShowPin()
    {
        PinIcon.Glyph = char.ConvertFromUtf32(Pinned ? 0xE841 : 0xE718);  // pinned : unpinned
        PinButton.RequestedTheme = Header.RequestedTheme;
        var tip = Pinned ? "Unpin: close when I click elsewhere" : "Pin: keep open when I click elsewhere";
        ToolTipService.SetToolTip(PinButton, tip);
        // The tooltip text doubles as the automation name, so screen readers announce what a click
        // will do.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(PinButton, tip);
    }

    // ---- Background ----------------

    private void ApplyBackground()
    {
        var choice = SluiceServices.Settings.FlyoutBackground;
        // In the switch, Solid removes the backdrop, and any value other than Mica or Solid gets
        // acrylic.
        if (choice != _background)
        {
            _background = choice;
            SystemBackdrop = choice switch
            {
                FlyoutBackground.Mica => new MicaBackdrop(),
                FlyoutBackground.Solid => null,
                _ => new DesktopAcrylicBackdrop(),
            };
        }

        // "Solid" is a plain surface colour that follows the flyout's theme, rather than a backdrop.
        Root.Background = choice == FlyoutBackground.Solid
            ? new SolidColorBrush(Root.ActualTheme == ElementTheme.Dark
                ? Windows.UI.Color.FromArgb(0xFF, 0x20, 0x20, 0x20) : Windows.UI.Color.FromArgb(0xFF, 0xF3, 0xF3, 0xF3))
            : null;
    }

    // ---- Showing and hiding ----------------

    internal event Action? ExitRequested;

    public bool IsOpen => AppWindow.IsVisible;

    /// <summary>True for a moment after it hides, so the tray click that closed it doesn't reopen it.</summary>
    public bool JustHidden => DateTime.UtcNow - _hiddenAtUtc < TimeSpan.FromMilliseconds(400);

    /// <summary>Under the tray icon when there is one, else at the cursor.</summary>
    internal void ShowNear(RECT? trayIcon)
    {
        // The window is placed before Show, so it appears at its final position and size.
        Place(trayIcon);
        // Back to the top, so an old scroll position never shows a strange snapshot.
        ScrollListToTop();
        AppWindow.Show();
        // Start the fade from rest, so a half-cancelled earlier one can't stick.
        Activate();
        // This is called after Activate so the window is active; the click-away hide only fires on
        // a deactivation.
        SetForegroundWindow(_hwnd);
        // Hide left Opacity at 0 and Translation at 24. Setting them back at low priority, once
        // the window is showing, lets the template's transitions animate the slide and fade
        // instead of jumping.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            Root.Opacity = 1;
            Root.Translation = System.Numerics.Vector3.Zero;
        });
    }

    public void Hide()
    {
        // The timestamp is set first; JustHidden measures from it.
        _hiddenAtUtc = DateTime.UtcNow;
        // A pointer left over the window would leave the list frozen when it opens again.
        ViewModel.ResetPointer();
        AppWindow.Hide();
        Root.Opacity = 0;                                        // so the next opening starts from rest
        Root.Translation = new System.Numerics.Vector3(0, 24, 0);
    }

    internal void CloseForExit()
    {
        // Setting the flag before Close lets the Closing handler pass the close through.
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// MinValue makes JustHidden false until the first Hide.
    /// </summary>
    private DateTime _hiddenAtUtc = DateTime.MinValue;

    private void Place(RECT? trayIcon)
    {
        // The centre of the tray icon being clicked, or the cursor when opened another way.
        Windows.Graphics.PointInt32 anchor;
        if (trayIcon is RECT icon)
            anchor = new Windows.Graphics.PointInt32((icon.Left + icon.Right) / 2, (icon.Top + icon.Bottom) / 2);
        else
        {
            GetCursorPos(out var cursor);
            anchor = new Windows.Graphics.PointInt32(cursor.X, cursor.Y);
        }

        // Bottom-right of that monitor's usable area, minus a margin: where Windows puts flyouts.
        var work = DisplayArea.GetFromPoint(anchor, DisplayAreaFallback.Nearest).WorkArea;
        var scale = DpiAt(anchor) / 96.0;

        var width = (int)(WidthDip * scale);
        var margin = (int)(MarginDip * scale);
        // The height is capped to the work area minus both margins. At scale 1.5 with a 1040-pixel
        // work height: min(1050, 1040 − 36) = 1004.
        var height = Math.Min((int)(MaxHeightDip * scale), work.Height - 2 * margin);

        // Work area 0,0,1920×1040 at scale 1.0 gives x = 1920 − 392 − 12 = 1516 and y = 1040 − 700
        // − 12 = 328.
        var x = work.X + work.Width - width - margin;
        var y = work.Y + work.Height - height - margin;

        // A taskbar at the top or left pushes the work area; keep the flyout on the desktop.
        if (anchor.Y < work.Y) y = work.Y + margin;
        if (anchor.X < work.X) x = work.X + margin;

        // The rectangle is in physical screen pixels, matching the DPI-scaled sizes above.
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(x, y, width, height));
    }

    // The DPI of the monitor at that point, or 96 when Windows can't say.
    private static uint DpiAt(Windows.Graphics.PointInt32 point)
    {
        var monitor = MonitorFromPoint(new POINT { X = point.X, Y = point.Y }, MonitorDefaultToNearest);
        // Only the horizontal DPI is used. A non-zero return falls back to 96, which gives scale
        // 1.0.
        return GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 ? dpiX : 96;
    }

    private void OnRootKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape hides even when the flyout is pinned, unlike a click away.
        if (e.Key == Windows.System.VirtualKey.Escape) Hide();
    }

    // A fresh sort's best apps can sit below the visible area (the window is long), so after any
    // change to the order, bring the top of the list into view. Skipped while the pointer is on
    // the list, so opening a row's menu or hovering near the reshuffle can't scroll it away.
    private void ScrollListToTop()
    {
        // The Count check guards the Rows[0] read below on an empty list.
        if (ViewModel.PointerOnList || ViewModel.Rows.Count == 0) return;
        // Leading alignment puts the first row at the top edge of the list.
        AppList.ScrollIntoView(ViewModel.Rows[0], ScrollIntoViewAlignment.Leading);
    }

    private void OnListPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The move time is stamped on entry too, so it counts as pointer activity before any
        // PointerMoved arrives.
        ViewModel.PointerOnList = true;
        ViewModel.LastPointerMoveUtc = DateTime.UtcNow;
    }

    private void OnListPointerExited(object sender, PointerRoutedEventArgs e)
    {
        // This is also wired to PointerCanceled. The pressed flag is cleared as well, since a
        // release outside the list does not reach the list's release handler.
        ViewModel.PointerOnList = false;
        ViewModel.PointerPressed = false;
    }

    // WinUI keeps the pointer captured while pressed; losing the capture ends the press.
    private void OnListPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        ViewModel.PointerPressed = false;
    }

    private void OnRowMenuOpening(object sender, object e)
    {
        // The flag stays true until OnRowMenuClosed, or until OnRowHideClick clears it.
        ViewModel.MenuOpen = true;
    }

    private void OnRowMenuClosed(object sender, object e) => ViewModel.MenuOpen = false;

    private void OnSettingsMenuOpening(object sender, object e)
    {
        // This is read fresh on every opening rather than stored in this class.
        StartWithWindowsItem.IsChecked = StartupTask.IsEnabled();
        // The row disappears once a licence is present: there's nothing left to buy.
        BuySluiceItem.Visibility = SluiceServices.License.IsLicensed ? Visibility.Collapsed : Visibility.Visible;
        // Once an update has been found, the item names its version, shown through
        // Updates.Display.
        CheckUpdatesItem.Text = SluiceUpdates.Found is { } release
            ? "Update to " + Updates.Display(release.ParsedVersion) + "…"
            : "Check for updates…";
    }

    private void OnCheckUpdatesClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The window hides first (unless pinned), then the updates page is requested. A check
        // starts only while nothing has been found yet.
        HideUnlessPinned();
        DashboardRequested?.Invoke("updates");

        // Start a check unless an update has already been found.
        if (SluiceUpdates.Found is null) SluiceUpdates.CheckAsync(manual: true);
    }

    private void OnBuySluiceClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // UseShellExecute is needed for a URL to open in the default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Sluice.Core.Licensing.SluicePurchase.PlansUrl) { UseShellExecute = true });
        HideUnlessPinned();
    }

    private void OnStartWithWindowsClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The item has already flipped its own IsChecked when this runs.
        StartWithWindowsItem.IsChecked = StartupTask.SetEnabled(StartWithWindowsItem.IsChecked)
            ? StartWithWindowsItem.IsChecked
            : !StartWithWindowsItem.IsChecked;       // Windows refused; show the old state again.
    }

    private void OnResetAllClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ViewModel.ResetAll();

    private async void OnLinkSpeedClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Each box starts from the current value, or empty when the speed is 0 or less.
        var download = MakeLinkSpeedBox("Download (Mbps)", ViewModel.DownloadLinkMbps);
        var upload = MakeLinkSpeedBox("Upload (Mbps)", ViewModel.UploadLinkMbps);
        var error = new TextBlock
        {
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCriticalBrush"],
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
            Visibility = Visibility.Collapsed,
        };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Enter the speeds your internet plan gives you (or a speed test's result). The sliders then run from 2 % to 90 % of your line, and the activity bars show how much of it each app is using. Clear them to go back to fixed steps.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
        });
        panel.Children.Add(download);
        panel.Children.Add(upload);
        panel.Children.Add(error);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Link speed",
            Content = panel,
            PrimaryButtonText = "Save",
            SecondaryButtonText = "Clear",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Half-typed (one box numeric, the other blank) is confusing: say so and keep the dialog open.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // An empty NumberBox reports NaN. Only a mix of empty and filled is refused; both
            // empty passes and saves 0 and 0, the same as Clear.
            if (double.IsNaN(download.Value) != double.IsNaN(upload.Value))
            {
                error.Text = "Enter both speeds, or use Clear.";
                error.Visibility = Visibility.Visible;
                // Cancelling the button click keeps the dialog open with the message showing.
                args.Cancel = true;
            }
        };

        // Cancel, or closing the dialog any other way, gives a result that matches neither case,
        // so the speeds stay as they were.
        var result = await dialog.ShowAsync();
        switch (result)
        {
            case ContentDialogResult.Primary:
                ViewModel.SetLinkSpeed(Valid(download.Value), Valid(upload.Value));
                break;
            case ContentDialogResult.Secondary:
                ViewModel.SetLinkSpeed(0, 0);
                break;
        }
    }

    /// <summary>
    /// This turns an empty box into the same 0 that Clear sends.
    /// </summary>
    private static double Valid(double value) => double.IsNaN(value) ? 0 : value;

    /// <summary>
    /// A current value of 0 or less becomes NaN, which NumberBox shows as empty with its
    /// placeholder. Values outside 0.1 to 100000 are limited by Minimum and Maximum.
    /// </summary>
    private static NumberBox MakeLinkSpeedBox(string header, double current) => new()
    {
        Header = header,
        PlaceholderText = "Not set",
        Minimum = 0.1,
        Maximum = 100000,
        Value = current > 0 ? current : double.NaN,
        SpinButtonPlacementMode = Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden,
        NumberFormatter = new Windows.Globalization.NumberFormatting.DecimalFormatter
        {
            FractionDigits = 0,
            IsDecimalPointAlwaysDisplayed = false,
            NumberRounder = new Windows.Globalization.NumberFormatting.IncrementNumberRounder
            {
                Increment = 0.1,      // typed values are rounded to 0.1 Mbps
            },
        },
    };

    /// <summary>
    /// Exit is left to the subscriber; this window does not close itself here.
    /// </summary>
    private void OnExitClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ExitRequested?.Invoke();

    /// <summary>
    /// The string names a dashboard page: "usage", "updates" and "appearance" from code, or a
    /// button's Tag such as "alerts", "settings", "about" or "groups".
    /// </summary>
    internal event Action<string>? DashboardRequested;
    private void OnDashboardClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        HideUnlessPinned();
        DashboardRequested?.Invoke("usage");
    }

    // ---- Row menu actions ----------------

    private void OnRowBlockClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The row template binds each menu item's Tag to its row, so the sender's Tag is that
        // row's view model.
        var row = (AppRowViewModel)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag;
        var app = row.ToRef();
        // This toggles by the current blocked state for the row's key. RefreshFirewall then
        // updates the row.
        if (FirewallActions.IsBlocked(row.Key)) FirewallActions.Unblock(app);
        else FirewallActions.Block(app);
        row.RefreshFirewall();   // the menu's label and its Unblock entry follow the new state
    }

    private void OnRowAllowClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var row = (AppRowViewModel)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag;
        FirewallActions.Allow(row.ToRef());
        row.RefreshFirewall();
    }

    private void OnRowPriorityClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var row = (AppRowViewModel)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag;
        var settings = SluiceServices.Settings;
        // The index both decides between removal and addition and picks the log message: 0 or more
        // means the app was prioritised and is now removed.
        var index = settings.PriorityApps.FindIndex(a => a.Key == row.Key);
        if (index >= 0) settings.PriorityApps.RemoveAt(index);
        else settings.PriorityApps.Add(row.ToRef());
        SluiceServices.Log.Log("Settings", index >= 0
            ? row.DisplayName + " is no longer prioritised." : row.DisplayName + " is prioritised.");
        SluiceServices.SettingsChanged();
        row.RefreshFirewall();
    }

    private void OnRowIncognitoClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var row = (AppRowViewModel)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag;
        var settings = SluiceServices.Settings;
        // This uses the same toggle pattern as priority, keyed on the app's Key.
        var index = settings.IncognitoApps.FindIndex(a => a.Key == row.Key);
        if (index >= 0) settings.IncognitoApps.RemoveAt(index);
        else settings.IncognitoApps.Add(row.ToRef());
        SluiceServices.Log.Log("Settings", index >= 0
            ? row.DisplayName + " is recorded again."
            : row.DisplayName + " is incognito: its traffic isn't recorded.");
        SluiceServices.SettingsChanged();
        row.RefreshFirewall();
    }

    private void OnRowPathClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var row = (AppRowViewModel)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag;
        // Rows without a path do nothing; the template also disables the menu item through
        // HasExePath.
        if (row.ExePath is null) return;
        HideUnlessPinned();
        // Double-quotes inside could break the switch; none would be legal in a path anyway.
        var arg = File.Exists(row.ExePath) ? "/select,\"" + row.ExePath + "\"" : "\"" + Path.GetDirectoryName(row.ExePath) + "\"";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", arg) { UseShellExecute = true });
    }

    private void OnRowHideClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var row = (AppRowViewModel)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag;
        var settings = SluiceServices.Settings;
        // The All check keeps duplicate keys out of HiddenApps.
        if (settings.HiddenApps.All(a => a.Key != row.Key)) settings.HiddenApps.Add(row.ToRef());
        SluiceServices.Log.Log("Settings", row.DisplayName + " is hidden from the flyout (Appearance shows it again).");
        SluiceServices.SettingsChanged();                       // the flyout's next pass drops the row
        ViewModel.RemoveRow(row);                               // and now, so it doesn't wait for one
        ViewModel.MenuOpen = false;
    }

    private void OnHiddenAppsClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var settings = SluiceServices.Settings;
        // The menu is rebuilt on each click, so it lists the hidden apps as they are now.
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.TopEdgeAlignedRight };
        menu.Items.Add(new MenuFlyoutItem { Text = "Hidden from this list:", IsEnabled = false });
        // Apps are sorted by display name, ignoring case, in the current culture.
        foreach (var app in settings.HiddenApps.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList())
        {
            // A blank display name falls back to the key.
            var item = new MenuFlyoutItem { Text = "Show " + (string.IsNullOrWhiteSpace(app.DisplayName) ? app.Key : app.DisplayName), Icon = new FontIcon { Glyph = "\uE7B3" } };
            // Text[5..] drops the 5-character "Show " prefix, so "Show Foo" logs "Foo is listed in
            // the flyout again." Each item captures its own app.
            item.Click += (_, _) => ShowHidden(new[] { app.Key }, item.Text[5..] + " is listed in the flyout again.");
            menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        // "Show all" appears only with two or more hidden apps; with one, its own item does the
        // same thing.
        if (settings.HiddenApps.Count > 1)
        {
            var everything = new MenuFlyoutItem { Text = $"Show all {settings.HiddenApps.Count}" };
            // The key list is built when the item is clicked, from HiddenApps at that moment.
            everything.Click += (_, _) => ShowHidden(settings.HiddenApps.Select(c => c.Key).ToList(), "Every hidden app is listed in the flyout again.");
            menu.Items.Add(everything);
        }
        var manage = new MenuFlyoutItem { Text = "Hidden apps in Appearance…" };
        manage.Click += (_, _) => { HideUnlessPinned(); DashboardRequested?.Invoke("appearance"); };
        menu.Items.Add(manage);
        menu.ShowAt(sender as Microsoft.UI.Xaml.FrameworkElement);
    }

    private void ShowHidden(IReadOnlyCollection<string> keys, string message)
    {
        // Every entry whose key is in the collection is removed. No row is added here;
        // SettingsChanged lets a later pass restore them.
        SluiceServices.Settings.HiddenApps.RemoveAll(a => keys.Contains(a.Key));
        SluiceServices.Log.Log("Settings", message);
        SluiceServices.SettingsChanged();                       // the flyout's next pass brings them back
    }

    private void OnRowDetailsClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        HideUnlessPinned();
        DashboardRequested?.Invoke("usage");
    }

    private void OnDashboardPageClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        HideUnlessPinned();
        // The page key comes from the sender's Tag string in the XAML, such as "alerts" or
        // "groups".
        DashboardRequested?.Invoke((string)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag);
    }

    /// <summary>
    /// Sequential layout makes POINT match the native pair of ints used by GetCursorPos and
    /// MonitorFromPoint, which takes it by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);

    private const uint MonitorDefaultToNearest = 2;
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT point, uint flags);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
}
