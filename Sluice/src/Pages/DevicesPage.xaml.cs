/*
 * Lists stored devices as DeviceItem rows, reloaded on each navigation and again after a manual
 * scan, which disables the button and shows the ring while it runs.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Services;
using Sluice.Core.Storage;

namespace Sluice.Pages;

/// <summary>The list of devices seen on the network, with their online state and an on-demand scan.</summary>
public sealed partial class DevicesPage : Page
{
    public DevicesPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e) => Load();

    private void Load()
    {
        var devices = SluiceServices.Database.Devices().Select(d => new DeviceItem(d)).ToList();
        List.ItemsSource = devices;
        // With no devices the summary text is left unchanged. Example: five devices with two
        // online gives "2 online now, 5 seen in total."
        if (devices.Count > 0)
        {
            Summary.Text = $"{devices.Count(d => d.IsOnline)} online now, {devices.Count} seen in total. " +
                           "Sluice scans every 15 minutes and alerts you when something new joins.";
        }
    }

    /// <summary>
    /// Static so that the item template's x:Bind can call it with each row's IsOnline.
    /// </summary>
    public static Brush OnlineBrush(bool online) =>
        (Brush)Application.Current.Resources[online ? "SystemFillColorSuccessBrush" : "ControlStrongFillColorDisabledBrush"];

    private async void OnScanClick(object sender, RoutedEventArgs e)
    {
        Busy.IsActive = true;
        ScanButton.IsEnabled = false;
        try
        {
            await SluiceServices.ScanDevices();
        }
        finally
        {
            // Restores the controls even if the scan throws; Load below runs only when the scan
            // finishes without throwing.
            Busy.IsActive = false;
            ScanButton.IsEnabled = true;
        }
        Load();
    }
}

/*
 * Wraps a stored device row with ready-made display strings and an online flag derived from how
 * long ago it was last seen.
 */
/// <summary>
///     One row with the presentation a line needs precomputed, so the XAML only binds strings
///     instead of running conversions per frame.
/// </summary>
public sealed class DeviceItem(DeviceRow row)
{
    /// <summary>
    /// IsOnline uses a strict comparison against this, so a device last seen 19 minutes ago is
    /// online and one seen exactly 20 minutes ago is not.
    /// </summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(20);

    public DeviceRow Row { get; } = row;

    public string Name => Row.Name ?? "Unknown device";

    public string Vendor => Row.Vendor ?? "—";

    public string Ip => Row.Ip;

    public string Mac => Row.Mac;

    public string FirstSeen => Row.FirstSeenUtc.ToLocalTime().ToString("d MMM yyyy");

    public string LastSeen => "Last seen " + Row.LastSeenUtc.ToLocalTime().ToString("d MMM HH:mm");

    /// <summary>
    ///     Seen recently enough to call online.
    /// </summary>
    public bool IsOnline => DateTime.UtcNow - Row.LastSeenUtc < OnlineWindow;
}
