/*
 * Shows queued popups one at a time in a single borderless, always-on-top window that stays out of
 * the task switchers. Enqueue starts display only when nothing is current. Next stops any timer
 * and then either dequeues and shows the following popup, or hides the window and resets the
 * entrance animation once the queue is empty. A button click, the close button, a timeout and a
 * system close request all end the current popup through Next, so _current is the visible popup,
 * or null while hidden.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Sluice.Core.Limits;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;

namespace Sluice;

internal sealed record Popup(
  string Title, string Body, string? Detail, string Glyph, string? ExePath,
  IReadOnlyList<(string Label, Action OnClick, bool Primary)> Buttons,
  TimeSpan? AutoClose = null, Action? OnTimeout = null);

// Single reusable non-activating toast bottom-right above the taskbar.
public sealed partial class PopupWindow : Window
{
  const int WidthDip = 380, MarginDip = 12;
  readonly nint _hwnd;
  readonly Queue<Popup> _queue = new();
  Popup? _current;
  DispatcherTimer? _autoClose;
  bool _allowClose;

  public PopupWindow()
  {
    InitializeComponent();
    _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
    SystemBackdrop = new DesktopAcrylicBackdrop();
    Services.Theming.Attach(this, Root, null);

    var p = OverlappedPresenter.Create();
    p.IsResizable = p.IsMaximizable = p.IsMinimizable = false;
    p.IsAlwaysOnTop = true;
    AppWindow.SetPresenter(p);
    p.SetBorderAndTitleBar(true, false);
    AppWindow.IsShownInSwitchers = false;
    // A close request is cancelled unless CloseForExit set the flag, and it just advances the
    // queue, so the one window is reused for the app's lifetime.
    AppWindow.Closing += (_, args) => { if (!_allowClose) { args.Cancel = true; Next(); } };
  }

  /// <summary>
  /// Counts the popup on screen plus those still waiting.
  /// </summary>
  internal int Pending => _queue.Count + (_current is null ? 0 : 1);

  internal void Enqueue(Popup popup)
  {
    _queue.Enqueue(popup);
    // While a popup is showing, new ones only wait; Next picks them up when the current one ends.
    if (_current is null) Next();
  }

  void Next()
  {
    _autoClose?.Stop();
    if (!_queue.TryDequeue(out var popup))
    {
      _current = null;
      AppWindow.Hide();
      // These match the XAML's starting values, so the next Show fades and slides in again instead
      // of appearing at rest.
      Root.Opacity = 0;
      Root.Translation = new(0, 24, 0);
      return;
    }
    _current = popup;
    Show(popup);
  }

  void Show(Popup popup)
  {
    TitleText.Text = popup.Title;
    BodyText.Text = popup.Body;
    DetailText.Text = popup.Detail ?? "";
    DetailText.Visibility = popup.Detail is null ? Visibility.Collapsed : Visibility.Visible;
    GlyphIcon.Glyph = popup.Glyph;
    // Clears any icon left from the previous popup; the glyph badge shows until LoadIconAsync
    // swaps in the app icon.
    AppIcon.Source = null;
    GlyphBadge.Visibility = Visibility.Visible;
    if (popup.ExePath is not null) _ = LoadIconAsync(popup.ExePath);

    Buttons.Children.Clear();
    foreach (var (label, onClick, primary) in popup.Buttons)
    {
      var b = new Button { Content = label, MinWidth = 80 };
      if (primary) b.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
      // A button runs its own action and then advances; unlike the close button, it does not
      // invoke OnTimeout.
      b.Click += (_, _) => { onClick(); Next(); };
      Buttons.Children.Add(b);
    }
    Buttons.Visibility = popup.Buttons.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

    Place();
    if (!AppWindow.IsVisible) AppWindow.Show(false);
    // Deferred at low priority so the change lands after the window is shown, letting the opacity
    // and translation transitions animate it.
    DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
    {
      Root.Opacity = 1;
      Root.Translation = System.Numerics.Vector3.Zero;
    });

    // Without AutoClose the timer stays stopped, because Next already stopped it.
    if (popup.AutoClose is { } span)
    {
      _autoClose ??= new DispatcherTimer();
      _autoClose.Interval = span;
      // Removing before adding keeps exactly one handler on the reused timer.
      _autoClose.Tick -= OnAutoClose;
      _autoClose.Tick += OnAutoClose;
      _autoClose.Start();
    }
  }

  void OnAutoClose(object? sender, object e) { _autoClose?.Stop(); _current?.OnTimeout?.Invoke(); Next(); }

  async Task LoadIconAsync(string exePath)
  {
    var src = await Services.AppIconCache.GetAsync(exePath);
    if (src is null || _current?.ExePath != exePath) return;  // popup already moved on
    AppIcon.Source = src;
    GlyphBadge.Visibility = Visibility.Collapsed;
  }

  /// <summary>
  /// The close button is treated like a timeout, so OnTimeout runs before advancing.
  /// </summary>
  void OnCloseClick(object sender, RoutedEventArgs e) { _current?.OnTimeout?.Invoke(); Next(); }

  void Place()
  {
    var wa = DisplayArea.Primary.WorkArea;
    // For example, 144 DPI gives 1.5, so the 380 DIP width becomes 570 pixels and the 12 DIP
    // margin becomes 18.
    double scale = GetDpiForWindow(_hwnd) / 96.0;
    Root.Measure(new(WidthDip, double.PositiveInfinity));
    int w = (int)(WidthDip * scale);
    // The height is content plus 8 DIP, with at least 110 DIP.
    int h = (int)(Math.Max(110, Root.DesiredSize.Height + 8) * scale);
    int m = (int)(MarginDip * scale);
    // Anchors the window m pixels in from the right and bottom edges of the primary display's work
    // area.
    AppWindow.MoveAndResize(new RectInt32(wa.X + wa.Width - w - m, wa.Y + wa.Height - h - m, w, h));
  }

  [DllImport("user32.dll")] static extern uint GetDpiForWindow(nint hwnd);

  internal void CloseForExit() { _allowClose = true; Close(); }
}
