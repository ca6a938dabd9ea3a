/*
 * The Licence page: the trial's days, the licence key with Activate, Check now and Deactivate, and
 * the Buy buttons. Each server call shows the server's answer in the InfoBar and is logged; an
 * empty key is refused here, before any call. Prices come from the site when it answers, else the
 * built-in ones, and the Buy buttons open the checkout links.
 */
using System.Diagnostics;
using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Core.Licensing;
using Sluice.Core.Storage;
using Sluice.Services;

namespace Sluice.Pages;

public sealed partial class LicencePage : Page
{
    public LicencePage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        Show();
        ShowPrices(SluicePrices.Default);
        using var http = new HttpClient();
        if (await SluicePurchase.FetchPricesAsync(http, url: SluiceServices.Site + "/api/products/sluice/pricing") is { } prices)
            ShowPrices(prices);
    }

    private void Show()
    {
        var licence = SluiceServices.License;
        TrialText.Text = licence.Trial.Describe();
        LicenceText.Text = licence.Decision is { Allowed: true } decision
            ? "Licensed" + (decision.ExpiresUtc is { } until ? $" until {until.ToLocalTime():d MMM yyyy}." : ", for life.")
            : licence.Key is null ? "No licence is activated on this PC." : "Not licensed: " + licence.Decision?.Message;
        KeyBox.Text = licence.Key ?? KeyBox.Text;
        CheckButton.IsEnabled = DeactivateButton.IsEnabled = licence.Key is not null;
    }

    private void ShowPrices(SluicePrices prices)
    {
        PriceText.Text = $"{SluicePrices.Rand(prices.YearlyPerMonth)} a month billed yearly ({SluicePrices.Rand(prices.Yearly)}), " +
                         $"or {SluicePrices.Rand(prices.Lifetime)} once for life with all updates. The key arrives by email.";
    }

    private async void OnActivateClick(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (key.Length == 0)
        {
            UsagePage.Show(Answer, InfoBarSeverity.Warning, "Enter the licence key from your email first.");
            return;
        }
        await Run("Activation", () => SluiceServices.License.ActivateAsync(key));
    }

    private async void OnCheckClick(object sender, RoutedEventArgs e) => await Run("Licence check", async () =>
    {
        await SluiceServices.License.CheckAsync(now: true);
        return SluiceServices.License.Decision!;
    });

    private async void OnDeactivateClick(object sender, RoutedEventArgs e) =>
        await Run("Deactivation", SluiceServices.License.DeactivateAsync);

    /// <summary>One server call, with the buttons held until it answers and the answer shown and logged.</summary>
    private async Task Run(string what, Func<Task<SelroNixLicensingClient.LicenseDecision>> call)
    {
        ActivateButton.IsEnabled = CheckButton.IsEnabled = DeactivateButton.IsEnabled = false;
        var (ok, message) = (false, "");
        try
        {
            var decision = await call();
            (ok, message) = (decision.Allowed, decision.Message);
        }
        catch (LicenseRejectedException ex) { message = "The licence server says: " + ex.ServerMessage; }
        catch (Exception ex) { message = "The licence server couldn't be reached: " + ex.Message; }
        UsagePage.Show(Answer, ok ? InfoBarSeverity.Success : InfoBarSeverity.Error, message);
        SluiceServices.Log.Log(LogKind.Licence, $"{what}: {message}");
        ActivateButton.IsEnabled = true;
        Show();
    }

    private void OnYearlyClick(object sender, RoutedEventArgs e) => Open(SluicePurchase.CheckoutUrl(SluicePlan.Yearly));

    private void OnLifetimeClick(object sender, RoutedEventArgs e) => Open(SluicePurchase.CheckoutUrl(SluicePlan.Lifetime));

    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
