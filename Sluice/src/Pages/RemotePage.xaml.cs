/*
 * Shows this PC's sharing setup (switch, port, access token, addresses) and a card for each
 * remembered PC, built from the saved settings. The list is rebuilt from settings after every add
 * or remove. A timer refreshes all cards every five seconds while the page is loaded. Changes to
 * sharing or the PC list go through the shared services and are saved there.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Core.Remote;
using Sluice.Core.Settings;
using Sluice.Services;

namespace Sluice.Pages;

public sealed partial class RemotePage : Page
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private List<RemotePcItem> _items = [];
    /// <summary>
    /// True while the page copies saved values into its controls, so the toggle handler does not
    /// write them back.
    /// </summary>
    private bool _loading;

    public RemotePage()
    {
        InitializeComponent();
        // Each tick refreshes every card; the timer stops when the page unloads.
        _timer.Tick += async (_, _) => await RefreshAllAsync();
        Unloaded += (_, _) => _timer.Stop();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Setting Share.IsOn raises Toggled, so the guard must be on before it and off only after.
        _loading = true;
        var s = SluiceServices.Settings;
        Share.IsOn = s.RemoteAgentEnabled;
        Port.Value = s.RemoteAgentPort;
        ShowThisPc();
        _loading = false;

        LoadPcs();
        _timer.Start();
        await RefreshAllAsync();
    }

    private void LoadPcs()
    {
        // Each call makes new item wrappers and a new list, so the list must be assigned to
        // ItemsSource again.
        _items = [.. SluiceServices.Settings.RemotePcs.Select(p => new RemotePcItem(p))];
        Pcs.ItemsSource = _items;
        NoPcs.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task RefreshAllAsync()
    {
        // Task.WhenAll throws if any card's refresh fails; catching it here keeps the timer tick
        // and callers from failing.
        try { await Task.WhenAll(_items.Select(i => i.RefreshAsync())); }
        catch (Exception) { }
    }

    private void ShowThisPc()
    {
        var s = SluiceServices.Settings;
        // If Unprotect returns null, a hint shows in place of the token.
        Token.Text = SluiceSettings.Unprotect(s.RemoteTokenProtected) ?? "(created when you switch sharing on)";
        var addresses = SluiceServices.Pc.LocalAddresses();
        var status = SluiceServices.RemoteStatus();
        // The name-and-address prefix appears only when at least one local address is found.
        ThisPc.Text = (addresses.Count == 0 ? "" : $"This PC: {SluiceServices.Pc.MachineName} at {string.Join(", ", addresses)}. ") + status;
    }

    private void OnShareToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // An empty NumberBox has the value NaN, so the port falls back to 47110.
        var port = double.IsNaN(Port.Value) ? RemoteAgent.DefaultPort : (int)Port.Value;
        SluiceServices.SetRemoteAgent(Share.IsOn, port, false);
        ShowThisPc();
    }

    private void OnNewTokenClick(object sender, RoutedEventArgs e)
    {
        var port = double.IsNaN(Port.Value) ? RemoteAgent.DefaultPort : (int)Port.Value;
        // Keeps the current sharing state and passes true rather than false as the third argument.
        SluiceServices.SetRemoteAgent(SluiceServices.Settings.RemoteAgentEnabled, port, true);
        ShowThisPc();
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
        pkg.SetText(Token.Text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
    }

    private async void OnAddClick(object sender, RoutedEventArgs e)
    {
        var name = new TextBox { Header = "Name", PlaceholderText = "Office PC" };
        var address = new TextBox { Header = "Address", PlaceholderText = "192.168.1.20 or office-pc" };
        var port = new NumberBox { Header = "Port", Value = RemoteAgent.DefaultPort, Minimum = 1, Maximum = 65535,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
        var token = new PasswordBox { Header = "Access token (from that PC's Remote page)" };

        var panel = new StackPanel { Spacing = 12, MinWidth = 380 };
        foreach (var element in (FrameworkElement[])[name, address, port, token]) panel.Children.Add(element);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Add a PC",
            Content = panel,
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancelling the click keeps the dialog open until both address and token are filled in.
        dialog.PrimaryButtonClick += (_, args) =>
            args.Cancel = string.IsNullOrWhiteSpace(address.Text) || string.IsNullOrWhiteSpace(token.Password);

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        SluiceServices.Settings.RemotePcs.Add(new RemotePc
        {
            Name = string.IsNullOrWhiteSpace(name.Text) ? address.Text.Trim() : name.Text.Trim(),
            Address = address.Text.Trim(),
            Port = double.IsNaN(port.Value) ? RemoteAgent.DefaultPort : (int)port.Value,
            TokenProtected = SluiceSettings.Protect(token.Password),
        });
        // Saves first, then rebuilds the cards from settings so the new PC appears, then refreshes
        // them.
        SluiceServices.SettingsChanged();
        LoadPcs();
        await RefreshAllAsync();
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        // The Remove button's Tag is bound to its card's item, whose Pc is the stored entry.
        var item = (RemotePcItem)((FrameworkElement)sender).Tag;
        SluiceServices.Settings.RemotePcs.Remove(item.Pc);
        SluiceServices.SettingsChanged();
        LoadPcs();
    }
}
