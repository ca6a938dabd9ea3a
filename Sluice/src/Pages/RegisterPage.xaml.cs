/*
 * A single button drives a two-step registration: the first click sends a verification code to the
 * entered email, and the second verifies the typed code, saves the registration and tells the app
 * services. The _sent flag records which step comes next. Say reports each outcome in the status
 * line.
 */
using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Sluice.Services;

namespace Sluice.Pages;

/// <summary>
/// Self-serve licence registration. A code is sent to the given email address;
/// entering it registers this copy.
/// </summary>
public sealed partial class RegisterPage : Page
{
    /// <summary>
    /// Stays false until a send succeeds, and picks which branch OnGoClick runs.
    /// </summary>
    bool _sent;

    public RegisterPage() { InitializeComponent(); }

    /// <summary>
    /// Shows the message in the success brush when ok is true and in the critical brush otherwise.
    /// </summary>
    void Say(bool ok, string message)
    {
        StatusText.Text = message;
        StatusText.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[
            ok ? "SystemFillColorSuccessBrush" : "SystemFillColorCriticalBrush"];
    }

    async void OnGoClick(object sender, RoutedEventArgs e)
    {
        // Disabled while a request is awaited so a second click cannot start another one.
        GoButton.IsEnabled = false;
        var email = EmailBox.Text.Trim();

        if (!_sent)
        {
            var sent = await SelroNix.Ui.AppRegistration.SendCodeAsync(email, "sluice", null, "https://selronix.example");
            Say(sent.Ok, sent.Message);
            if (sent.Ok)
            {
                _sent = true;
                // Locks the email so verification uses the same address the code was sent to.
                EmailBox.IsReadOnly = true;
                CodeBox.Visibility = Visibility.Visible;
                GoButton.Content = "Register";
                CodeBox.Focus(FocusState.Programmatic);
            }
        }
        else
        {
            var verified = await SelroNix.Ui.AppRegistration.VerifyAsync(email, CodeBox.Text.Trim(), "sluice", null, "https://selronix.example");
            Say(verified.Ok, verified.Message);
            if (verified.Ok)
            {
                SelroNix.Ui.AppRegistration.SaveRegistration("SLU",
                    email, verified.DownloadedUtc);
                SluiceServices.Registered();
                // Returning here skips re-enabling the button, so a registered page cannot submit
                // again.
                return;
            }
        }

        GoButton.IsEnabled = true;
    }

    void OnLicenceClick(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(LicencePage));

    void OnDownloadsClick(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the web address with its default handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://selronix.example/downloads") { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
