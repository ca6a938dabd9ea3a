/*
 * Lets the user describe a fault and send it, with an optional screenshot of the window passed in
 * on navigation. The screenshot is taken once when the page opens and kept until Send. The shared
 * bug-report helper does the sending, and the status line turns green or red from its answer; demo
 * mode fills in details locally and refuses to send.
 */
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Sluice.Services;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Sluice.Pages;

public sealed partial class BugPage : Microsoft.UI.Xaml.Controls.Page
{
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    private byte[]? _screenshot;

    public BugPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Only a DashboardWindow parameter yields a screenshot; any other parameter, or a failed
        // capture, leaves it null.
        _screenshot = e.Parameter is DashboardWindow window ? Capture(window.Hwnd) : null;
        // Without a screenshot the box is unticked and disabled, so Send cannot attach one.
        AttachBox.IsChecked = AttachBox.IsEnabled = _screenshot is not null;
        if (_screenshot is null) AttachBox.Content = "No screenshot (it couldn't be taken)";

        if (SluiceServices.IsDemo)
        {
            EmailBox.Text = "";
            DetailsText.Text = $"Also sent: Sluice {SelroNix.Ui.Updates.Display(SelroNix.Ui.Updates.CurrentVersion)}, {RuntimeInformation.OSDescription}, PC {SluiceServices.Pc.MachineName}.";
            return;
        }
        EmailBox.Text = SelroNix.Ui.BugReports.RegisteredEmail("SLU") ?? "";
        DetailsText.Text = "Also sent: " + SelroNix.Ui.BugReports.Details("Sluice") + ".";
    }

    private async void OnSendClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (SluiceServices.IsDemo) { Say(false, "Demo mode: bug reports aren't sent from the demo."); return; }
        // The button is disabled while the request runs, so a second click cannot send the report
        // twice.
        SendButton.IsEnabled = false;
        Say(true, "Sending...");
        var answer = await SelroNix.Ui.BugReports.SendAsync("SLU", "Sluice", DescriptionBox.Text, EmailBox.Text, AttachBox.IsChecked == true ? _screenshot : null, null, "https://selronix.example");
        Say(answer.Ok, answer.Message);
        // After a successful send the form is frozen and Send stays disabled; after a failure only
        // Send is re-enabled, so the user can retry.
        if (answer.Ok) { DescriptionBox.IsReadOnly = EmailBox.IsReadOnly = true; AttachBox.IsEnabled = false; }
        else SendButton.IsEnabled = true;
    }

    private void Say(bool ok, string message)
    {
        StatusText.Text = message;
        StatusText.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[ok ? "SystemFillColorSuccessBrush" : "SystemFillColorCriticalBrush"];
    }

    private static byte[]? Capture(nint hwnd)
    {
        try
        {
            // The bitmap size comes from the window's outer rectangle; a zero or negative width or
            // height gives no screenshot.
            if (!GetWindowRect(hwnd, out var rect)) return null;
            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;
            if (width <= 0 || height <= 0) return null;
            using var shot = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(shot))
            {
                // The device context has to be released before the bitmap is used again, and
                // finally releases it even when PrintWindow fails.
                var hdc = graphics.GetHdc();
                try { if (!PrintWindow(hwnd, hdc, 2)) return null; }
                finally { graphics.ReleaseHdc(hdc); }
            }
            using MemoryStream png = new(), jpeg = new();
            shot.Save(png, ImageFormat.Png);
            // PNG is kept if it fits in 4 MiB; otherwise JPEG at quality 80 is tried, and if that
            // is still over 4 MiB no screenshot is sent.
            if (png.Length <= 4 * 1024 * 1024) return png.ToArray();
            var codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
            if (codec is null) return null;
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
            shot.Save(jpeg, codec, parameters);
            return jpeg.Length <= 4 * 1024 * 1024 ? jpeg.ToArray() : null;
        }
        catch (Exception) { return null; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        /// <summary>
        /// Sequential layout keeps the fields in the order of the four edges that GetWindowRect
        /// fills.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }
}
