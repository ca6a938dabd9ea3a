/*
 * The desktop widget: one borderless window, out of the task switchers, hosting the WidgetView of
 * the chosen style. Showing, the style, the opacity, the lock and stay-on-top are kept in the
 * settings, and each change raises Changed. Every sample from SluiceServices is kept as Latest,
 * drawn while the widget shows, and passed on through Sampled. The window is cut to the card's
 * shape, see-through by a layered-window alpha, and click-through while locked. Dragging it moves
 * it, and where it is left is kept in WidgetX and WidgetY; the right-click menu offers the same
 * choices as the Widget page.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Sluice.Core.Settings;
using Sluice.Services;

namespace Sluice.Widget;

public sealed class WidgetWindow
{
    private readonly Window _window = new();
    private readonly Grid _root = new();
    private readonly OverlappedPresenter _presenter = OverlappedPresenter.Create();
    private readonly nint _hwnd;
    private WidgetView _view = null!;
    private bool _allowClose;

    public WidgetWindow()
    {
        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(_window);
        _presenter.IsResizable = _presenter.IsMaximizable = _presenter.IsMinimizable = false;
        _presenter.SetBorderAndTitleBar(false, false);
        _window.AppWindow.SetPresenter(_presenter);
        _window.AppWindow.IsShownInSwitchers = false;
        _window.AppWindow.Closing += (_, args) =>
        {
            if (_allowClose) return;
            args.Cancel = true;
            SetVisible(false);
        };
        _window.Content = _root;
        _root.PointerPressed += OnPointerPressed;
        _root.ContextFlyout = Menu();
        Theming.Attach(_window, _root, null);
        Build();
        if (Visible) _window.AppWindow.Show(false);
    }

    private static SluiceSettings Settings => SluiceServices.Settings;

    public bool Visible => Settings.WidgetVisible;
    public bool Locked => Settings.WidgetLocked;
    public bool StayOnTop => Settings.WidgetStayOnTop;
    public int Opacity => Settings.WidgetOpacity;
    public WidgetStyle Style => Settings.WidgetStyle;

    /// <summary>The last sample, for previews drawn between samples.</summary>
    public WidgetSample Latest { get; private set; } = WidgetSample.Empty;

    public event Action<WidgetSample>? Sampled;
    public event Action? Changed;

    internal void Update(WidgetSample sample)
    {
        Latest = sample;
        if (Visible)
        {
            _view.Update(sample);
            // A game brought to the front goes behind the widget again.
            if (StayOnTop) SetWindowPos(_hwnd, -1, 0, 0, 0, 0, NoMove | NoSize | NoActivate);
        }
        Sampled?.Invoke(sample);
    }

    public void SetVisible(bool visible)
    {
        Settings.WidgetVisible = visible;
        if (visible) _window.AppWindow.Show(false);
        else _window.AppWindow.Hide();
        Saved();
    }

    public void SetStyle(WidgetStyle style)
    {
        Settings.WidgetStyle = style;
        Build();
        Saved();
    }

    public void SetOpacity(int percent)
    {
        Settings.WidgetOpacity = WidgetOpacityLevels.Clamp(percent);
        ApplyLayering();
        Saved();
    }

    public void SetLocked(bool locked)
    {
        Settings.WidgetLocked = locked;
        ApplyLayering();
        Saved();
    }

    public void SetStayOnTop(bool stayOnTop)
    {
        Settings.WidgetStayOnTop = stayOnTop;
        _presenter.IsAlwaysOnTop = stayOnTop;
        Saved();
    }

    /// <summary>Back to the top-right corner of the main screen.</summary>
    public void ResetPosition()
    {
        Settings.WidgetX = Settings.WidgetY = null;
        Place();
        Saved();
    }

    /// <summary>The widget colours changed: the design is drawn again in them.</summary>
    public void ColoursChanged()
    {
        Build();
        Saved();
    }

    internal void CloseForExit()
    {
        _allowClose = true;
        _window.Close();
    }

    private void Saved()
    {
        SluiceServices.SettingsChanged();
        Changed?.Invoke();
    }

    /// <summary>Draws the chosen design, sizes the window to it and cuts the window to the card's shape.</summary>
    private void Build()
    {
        _view = WidgetView.Create(Style);
        _root.Children.Clear();
        _root.Children.Add(_view.CreateBody());
        _view.Update(Latest);
        var scale = GetDpiForWindow(_hwnd) / 96.0;
        var (width, height) = ((int)(_view.SizeDip.Width * scale), (int)(_view.SizeDip.Height * scale));
        _window.AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        var corner = _view.Shape == WidgetShape.Pill ? height : (int)(32 * scale);
        SetWindowRgn(_hwnd, _view.Shape == WidgetShape.Ellipse
            ? CreateEllipticRgn(0, 0, width + 1, height + 1)
            : CreateRoundRectRgn(0, 0, width + 1, height + 1, corner, corner), true);
        _presenter.IsAlwaysOnTop = StayOnTop;
        ApplyLayering();
        Place();
    }

    private void Place()
    {
        var size = _window.AppWindow.Size;
        var area = DisplayArea.Primary.WorkArea;
        var margin = (int)(24 * GetDpiForWindow(_hwnd) / 96.0);
        _window.AppWindow.Move(new Windows.Graphics.PointInt32(
            Settings.WidgetX ?? area.X + area.Width - size.Width - margin, Settings.WidgetY ?? area.Y + margin));
    }

    /// <summary>The opacity as a layered-window alpha; locked, clicks pass through to what is underneath.</summary>
    private void ApplyLayering()
    {
        var style = GetWindowLong(_hwnd, ExStyle) | Layered;
        SetWindowLong(_hwnd, ExStyle, Locked ? style | Transparent : style & ~Transparent);
        SetLayeredWindowAttributes(_hwnd, 0, (byte)(Opacity * 255 / 100), Alpha);
    }

    /// <summary>Dragging the widget moves the window; where it is dropped is kept.</summary>
    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!e.GetCurrentPoint(_root).Properties.IsLeftButtonPressed) return;
        ReleaseCapture();
        SendMessage(_hwnd, NcLeftButtonDown, Caption, 0);
        var at = _window.AppWindow.Position;
        (Settings.WidgetX, Settings.WidgetY) = (at.X, at.Y);
        SluiceServices.SettingsChanged();
    }

    private MenuFlyout Menu()
    {
        var menu = new MenuFlyout();
        var style = new MenuFlyoutSubItem { Text = "Style" };
        foreach (var s in Enum.GetValues<WidgetStyle>())
            style.Items.Add(Item(s.ToString(), () => SetStyle(s)));
        var levels = new MenuFlyoutSubItem { Text = "Transparency" };
        foreach (var (name, percent) in WidgetOpacityLevels.All)
            levels.Items.Add(Item($"{name} ({percent} %)", () => SetOpacity(percent)));
        var card = new MenuFlyoutSubItem { Text = "Card" };
        foreach (var c in Enum.GetValues<WidgetCardStyle>())
            card.Items.Add(Item(c.ToString(), () =>
            {
                Settings.WidgetCard = c;
                if (c == WidgetCardStyle.Custom) Settings.WidgetCardColor ??= Theming.IsDark ? "#202020" : "#F3F3F3";
                ColoursChanged();
            }));
        var onTop = new ToggleMenuFlyoutItem { Text = "Stay on top" };
        onTop.Click += (_, _) => SetStayOnTop(onTop.IsChecked);
        menu.Opening += (_, _) => onTop.IsChecked = StayOnTop;
        menu.Items.Add(style);
        menu.Items.Add(levels);
        menu.Items.Add(card);
        menu.Items.Add(onTop);
        menu.Items.Add(Item("Lock (click-through)", () => SetLocked(true)));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item("Open Sluice", () => SluiceServices.OpenDashboard("usage")));
        menu.Items.Add(Item("Hide", () => SetVisible(false)));
        return menu;
    }

    private static MenuFlyoutItem Item(string text, Action click)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => click();
        return item;
    }

    private const int ExStyle = -20, Layered = 0x80000, Transparent = 0x20, Alpha = 2;
    private const uint NoSize = 0x1, NoMove = 0x2, NoActivate = 0x10, NcLeftButtonDown = 0xA1;
    private const int Caption = 2;

    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);
    [DllImport("gdi32.dll")] private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);
    [DllImport("gdi32.dll")] private static extern nint CreateEllipticRgn(int left, int top, int right, int bottom);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hwnd, uint message, nint wParam, nint lParam);
}
