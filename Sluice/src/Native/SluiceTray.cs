/*
 * The notification-area icon, through H.NotifyIcon. A left click opens the flyout beside the icon,
 * or hides it; a right click opens the menu the help text lists (Dashboard, Rules, Alerts, the
 * widget, pause limits, Settings, Licence, Exit). Each widget sample redraws the icon through
 * TrayIconArt in the chosen style, grey while limits are paused, and the tooltip shows the totals.
 * The icon's own messages arrive on its message window and are handled on the UI thread.
 */
using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Sluice.Core.Traffic;
using Sluice.Services;
using Sluice.Widget;

namespace Sluice.Native;

internal sealed class SluiceTray : IDisposable
{
    private readonly TrayIcon _icon = new("SelroNix.Sluice");
    private readonly TrayIconArt _art = new(Path.Combine(AppContext.BaseDirectory, "Assets"));
    private readonly FlyoutWindow _flyout;
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private readonly PopupMenuItem _pause = new("Pause limits", (_, _) => SluiceServices.ViewModel.LimitsEnabled ^= true);
    private readonly PopupMenuItem _showWidget = new("Show widget", (_, _) => SluiceServices.Widget.SetVisible(!SluiceServices.Widget.Visible));
    private readonly PopupMenuItem _lockWidget = new("Lock widget", (_, _) => SluiceServices.Widget.SetLocked(!SluiceServices.Widget.Locked));
    private readonly PopupMenu _menu = new();
    private nint _shown;

    public SluiceTray(FlyoutWindow flyout)
    {
        _flyout = flyout;
        _menu.Items.Add(Page("Dashboard", "usage"));
        _menu.Items.Add(Page("Rules", "rules"));
        _menu.Items.Add(Page("Alerts", "alerts"));
        var widget = new PopupSubMenu("Widget");
        widget.Items.Add(_showWidget);
        widget.Items.Add(_lockWidget);
        widget.Items.Add(Page("Widget settings…", "widget"));
        _menu.Items.Add(widget);
        _menu.Items.Add(_pause);
        _menu.Items.Add(new PopupMenuSeparator());
        _menu.Items.Add(Page("Settings", "settings"));
        _menu.Items.Add(Page("Licence", "licence"));
        _menu.Items.Add(new PopupMenuSeparator());
        _menu.Items.Add(new PopupMenuItem("Exit", (_, _) => SluiceServices.Exit()));

        _icon.ToolTip = "Sluice";
        _icon.Icon = _art.For(SluiceServices.Settings.TrayIconStyle, true, 0, Theming.Palette, SluiceServices.Settings.RateUnit);
        _icon.Create();
        _icon.MessageWindow.MouseEventReceived += (_, e) => _ui.TryEnqueue(() => OnMouse(e.MouseEvent, e.Point));
        SluiceServices.Widget.Sampled += Show;
    }

    private static PopupMenuItem Page(string text, string tag) => new(text, (_, _) => SluiceServices.OpenDashboard(tag));

    private void OnMouse(MouseEvent mouse, System.Drawing.Point point)
    {
        if (mouse == MouseEvent.IconLeftMouseUp)
        {
            // The click that closed the flyout by taking the focus must not open it again.
            if (_flyout.IsOpen) _flyout.Hide();
            else if (!_flyout.JustHidden) _flyout.ShowNear(IconRect());
        }
        else if (mouse == MouseEvent.IconRightMouseUp)
        {
            _pause.Checked = !SluiceServices.Settings.LimitsEnabled;
            _showWidget.Checked = SluiceServices.Widget.Visible;
            _lockWidget.Checked = SluiceServices.Widget.Locked;
            _menu.Show(_icon.WindowHandle, point.X, point.Y);
        }
    }

    private void Show(WidgetSample sample)
    {
        var settings = SluiceServices.Settings;
        var handle = _art.For(settings.TrayIconStyle, settings.LimitsEnabled, sample.Down, Theming.Palette,
            settings.RateUnit, settings.TraySpeedSize);
        if (handle != _shown) _icon.UpdateIcon(_shown = handle);
        _icon.UpdateToolTip($"Sluice\n↓ {RateFormat.Format(sample.Down)}   ↑ {RateFormat.Format(sample.Up)}");
    }

    /// <summary>Where the icon sits on screen, or null when Windows can't say.</summary>
    private RECT? IconRect()
    {
        var id = new NotifyIconIdentifier { Size = (uint)Marshal.SizeOf<NotifyIconIdentifier>(), Item = _icon.Id };
        return Shell_NotifyIconGetRect(ref id, out var rect) == 0 ? rect : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NotifyIconIdentifier { public uint Size; public nint Window; public uint Id; public Guid Item; }

    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier identifier, out RECT rect);

    public void Dispose()
    {
        SluiceServices.Widget.Sampled -= Show;
        _icon.Dispose();
        _art.Dispose();
    }
}
