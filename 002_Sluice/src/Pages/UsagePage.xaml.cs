/*
 * Wraps one AppRef as a list row whose firewall state, action labels and detail line are computed
 * on every read from FirewallActions and the database. Because nothing caches them, callers must
 * call Refresh after a block or allow change so that bindings re-read State and the labels. The
 * icon loads asynchronously after construction, and its setter also notifies HasIcon.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Sluice.Core.Rules;
using Sluice.Core.Security;
using Sluice.Core.Storage;
using Sluice.Services;
using Sluice.ViewModels;
using System.Threading.Tasks;

namespace Sluice.Pages;

/// <summary>One program, with its icon, its firewall state and the labels for the actions that act on it.</summary>
public sealed class FirewallAppItem : Observable
{
    private ImageSource _icon;

    public FirewallAppItem(AppRef app)
    {
        App = app;
        if (app.ExePath != null)
        {
            // Started without awaiting, so Icon is still null when the constructor returns; apps
            // without a path get no icon.
            LoadIconAsync(app.ExePath);
        }
    }

    public AppRef App { get; }
    public string Name => App.DisplayName;
    public string Path => App.ExePath ?? "Windows (System)";
    /// <summary>
    /// Example: "firefox" gives "FI", and a one-letter name is uppercased whole.
    /// </summary>
    public string Initials => Name.Length < 2 ? Name.ToUpperInvariant() : Name[..2].ToUpperInvariant();

    public string State
    {
        get
        {
            // Blocked is checked first, so a key that is both blocked and allowed reads as
            // Blocked.
            if (FirewallActions.IsBlocked(App.Key))
            {
                return "Blocked";
            }
            return FirewallActions.IsAllowed(App.Key) ? "Allowed" : "Not decided";
        }
    }

    public string BlockLabel => FirewallActions.IsBlocked(App.Key) ? "Unblock" : "Block";
    public string AllowLabel => FirewallActions.IsAllowed(App.Key) ? "Remove from allow-list" : "Add to allow-list";

    public string Detail
    {
        get
        {
            if (App.ExePath == null)
            {
                return Path;
            }
            FileFingerprint fp = SluiceServices.Database.Fingerprint(App.ExePath);
            var verdict = fp == null ? null : ReputationService.Describe(SluiceServices.Database.Reputation(fp.Sha256));
            var signed = fp?.Signer == null ? "" : " · signed by " + fp.Signer;
            // Without a fingerprint or a verdict, only the path and any signer are shown.
            return verdict == null ? Path + signed : $"{Path}{signed} · VirusTotal: {verdict}";
        }
    }

    public ImageSource Icon
    {
        get => _icon;
        private set
        {
            if (Set(ref _icon, value))
            {
                Raise(nameof(HasIcon));
            }
        }
    }

    public bool HasIcon => _icon != null;

    public void Refresh()
    {
        Raise(nameof(State));
        Raise(nameof(BlockLabel));
        Raise(nameof(AllowLabel));
    }

    private async Task LoadIconAsync(string exePath) => Icon = await AppIconCache.GetAsync(exePath);
}
