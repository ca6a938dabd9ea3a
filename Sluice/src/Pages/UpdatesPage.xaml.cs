/*
 * Shows the update state kept by SluiceUpdates and drives an in-place install. OnNavigatedTo
 * writes the version line and the release-note cards, then Show paints the status. Show repaints
 * whenever SluiceUpdates.Changed fires while the page is loaded. The install handler downloads,
 * checks the signature, applies the update and exits. While it runs, the _installing flag keeps
 * repaints from overwriting its progress text. Any failure resets the buttons and reports what
 * happened on the same page.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Sluice.Core.Licensing;
using Sluice.Services;
using SelroNix.Ui;

namespace Sluice.Pages;

/// <summary>
/// Updates: check, see the current version and the last check, read the recent updates, install in place, skip.
/// The check itself is <see cref="SluiceUpdates"/>; this page is the view of it and the install button.
/// </summary>
public sealed partial class UpdatesPage : Page
{
    // Set while an install is under way; the page isn't repainted then.
    private bool _installing;

    public UpdatesPage()
    {
        InitializeComponent();
        // The subscription lasts only from Loaded to Unloaded, so a page that has left the visual
        // tree isn't repainted and isn't kept alive by the static event.
        Loaded += (_, _) => SluiceUpdates.Changed += Show;
        Unloaded += (_, _) => SluiceUpdates.Changed -= Show;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        VersionText.Text = "Sluice " + Updates.Display(Updates.CurrentVersion);
        WriteNotes();
        Show();
    }

    /// <summary>Paints the found update, the last check and the rights to install one.</summary>
    private void Show()
    {
        // This keeps the download percentage and install text from being overwritten by Changed
        // events during an install.
        if (_installing) return;
        var release = SluiceUpdates.Found;
        var (time, succeeded) = Updates.LastCheck(SluiceUpdates.Slug);
        var last = time is { } t ? "Last checked " + t.ToLocalTime().ToString("d MMM yyyy, HH:mm", CultureInfo.CurrentCulture)
                                 : "Not checked yet";
        var licensed = SluiceServices.License?.HasAccess ?? false;

        // This button may be disabled again below when checks are turned off by policy.
        CheckButton.IsEnabled = !SluiceUpdates.Checking;
        // Install and Skip appear together, and only when a release was found, so InstallText is
        // set only in that case.
        InstallButton.Visibility = SkipButton.Visibility = release is null ? Visibility.Collapsed : Visibility.Visible;
        if (release is not null)
            InstallText.Text = licensed ? "Update to " + Updates.Display(release.ParsedVersion) : "Renew to update";

        // The branch order sets priority. A check in progress wins, then the policy switch, then a
        // found release. So a found release is still shown even if the latest check failed.
        if (SluiceUpdates.Checking)
        {
            StatusText.Text = "Checking for updates...";
            DetailText.Text = last;
        }
        else if (Updates.IsTurnedOff())
        {
            StatusText.Text = "Update checks are turned off on this PC.";
            DetailText.Text = "By policy: SOFTWARE\\Policies\\SelroNix\\Updates, Disabled = 1.";
            CheckButton.IsEnabled = false;
        }
        else if (release is not null)
        {
            StatusText.Text = "Sluice " + Updates.Display(release.ParsedVersion) + " is available.";
            DetailText.Text = licensed
                ? last + (release.SizeBytes > 0 ? $". The installer is {release.SizeBytes / 1048576.0:0} MB; Sluice closes while it installs and starts again." : ".")
                : last + ". Updates come with an active licence or the free trial.";
        }
        else if (!succeeded)
        {
            StatusText.Text = "SelroNix couldn't be reached.";
            DetailText.Text = last + ". Check the internet connection and try again.";
        }
        else if (time is null)
        {
            StatusText.Text = "Check for a newer version.";
            DetailText.Text = last;
        }
        else
        {
            StatusText.Text = "You have the latest version.";
            DetailText.Text = last;
        }
    }

    /// <summary>Writes the bundled release notes, newest first, with the running version marked.</summary>
    private void WriteNotes()
    {
        // Clearing first keeps a repeat navigation from stacking a second set of cards.
        Notes.Children.Clear();
        var notes = SluiceUpdates.Notes;
        if (notes.Count == 0)
        {
            Notes.Children.Add(new TextBlock { Text = "No update notes in this version.", Foreground = Secondary });
            return;
        }

        var current = Updates.CurrentVersion;
        foreach (var note in notes)
        {
            var card = new Border { Style = (Style)Application.Current.Resources["Card"], Padding = new Thickness(20, 16, 20, 16) };
            var column = new StackPanel { Spacing = 6 };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            head.Children.Add(new TextBlock { Text = "Version " + note.Version,
                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] });
            // A date that isn't in yyyy-MM-dd form is shown as its raw text.
            var date = DateTime.TryParseExact(note.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var when) ? when.ToString("d MMMM yyyy", CultureInfo.CurrentCulture) : note.Date;
            // A version string that doesn't parse is never marked as the running one.
            var marked = Version.TryParse(note.Version, out var v) && Updates.Normalize(v) == current;
            head.Children.Add(new TextBlock { Text = date + (marked ? "   (this version)" : ""),
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = Secondary, VerticalAlignment = VerticalAlignment.Center });
            column.Children.Add(head);
            foreach (var change in note.Changes)
            {
                // The bullet sits in an auto-width column and the text in a star column, so
                // wrapped lines stay indented beside the bullet.
                var line = new Grid { ColumnSpacing = 8 };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.Children.Add(new TextBlock { Text = "•", Foreground = Secondary });
                var text = new TextBlock { Text = change, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(text, 1);
                line.Children.Add(text);
                column.Children.Add(line);
            }
            card.Child = column;
            Notes.Children.Add(card);
        }
    }

    private static Brush Secondary =>
        (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

    /// <summary>
    /// Nothing on the page is set here directly; any repaint comes through Show's subscription to
    /// Changed.
    /// </summary>
    private async void OnCheckClick(object sender, RoutedEventArgs e) => await SluiceUpdates.CheckAsync(manual: true);

    private void OnSkipClick(object sender, RoutedEventArgs e) => SluiceUpdates.Skip();

    private void OnAllUpdatesClick(object sender, RoutedEventArgs e) => Open(SluiceUpdates.NotesUrl);

    private async void OnInstallClick(object sender, RoutedEventArgs e)
    {
        // With no found release the click does nothing.
        if (SluiceUpdates.Found is not { } release) return;
        // The check found it without a licence, so the install asks for one.
        if (SluiceServices.License?.HasAccess != true)
        {
            Open(SluicePurchase.PlansUrl);
            return;
        }

        // This is set before the first await, so Changed events raised during the download are
        // ignored by Show.
        _installing = true;
        InstallButton.IsEnabled = CheckButton.IsEnabled = SkipButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        Progress.Value = 0;
        StatusText.Text = "Downloading...";

        try
        {
            // If the process path is unavailable, this falls back to Sluice.exe in the app's base
            // directory.
            var exe = Environment.ProcessPath
                      ?? Path.Combine(AppContext.BaseDirectory, "Sluice.exe");
            // An elevated process stages the download in an admin-only folder.
            var stage = Updates.IsElevated ? Updates.AdminOnlyFolder("SLU") : null;
            // Progress<int> created on the UI thread posts each report back to it, so the callback
            // can touch controls. The using disposes the download if a later step throws.
            using var downloaded = await Updates.DownloadVerifiedAsync(
                release,
                new Progress<int>(p =>
                {
                    Progress.Value = p;
                    StatusText.Text = $"Downloading... {p}%";
                }),
                folder: stage);

            StatusText.Text = "Checking the download...";
            // A throw from the signature check skips Apply and lands in the catch, so an unchecked
            // file is never applied.
            Updates.CheckSignature(downloaded.Path, exe);
            StatusText.Text = "Installing - Sluice closes now and starts again when the update is in.";
            Updates.Apply(release, downloaded.Path, exe);
            downloaded.Dispose();
            // This is reached only when Apply returns without throwing.
            SluiceServices.Exit();
        }
        catch (Exception ex)
        {
            // The failure leaves the page where it was, so it's said rather than swallowed. A refused
            // elevation was cancelled on purpose; a download or signing failure left Sluice running untouched.
            _installing = false;
            Progress.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = CheckButton.IsEnabled = SkipButton.IsEnabled = true;
            // Show runs after _installing is cleared, so it repaints the normal status and detail.
            // The line below then replaces the status with the failure.
            Show();
            // A Win32Exception is reported as a cancellation. Every other exception shows its
            // message.
            StatusText.Text = ex is Win32Exception
                ? "The update was cancelled. Nothing changed."
                : "The update didn't install: " + ex.Message + " Nothing changed.";
        }
    }

    private static void Open(string url)
    {
        // UseShellExecute lets the shell open the URL in the default browser. Any failure to start
        // it is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
