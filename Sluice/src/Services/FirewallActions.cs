/*
 * The firewall choices made from the flyout and the dashboard: each keeps Settings.BlockedApps and
 * AllowedApps (an app is on at most one of them), tells the firewall controller that
 * SluiceServices holds, logs the change and saves.
 */
using Sluice.Core.Rules;
using Sluice.Core.Storage;

namespace Sluice.Services;

public static class FirewallActions
{
    private static Core.Settings.SluiceSettings Settings => SluiceServices.Settings;

    public static bool IsBlocked(string key) => Settings.BlockedApps.Any(a => a.Key == key);

    public static bool IsAllowed(string key) => Settings.AllowedApps.Any(a => a.Key == key);

    public static void Block(AppRef app)
    {
        Settings.AllowedApps.RemoveAll(a => a.Key == app.Key);
        if (!IsBlocked(app.Key)) Settings.BlockedApps.Add(app);
        SluiceServices.Firewall.Block(app);
        Changed(app, " is blocked: it has no network.");
    }

    public static void Unblock(AppRef app)
    {
        Settings.BlockedApps.RemoveAll(a => a.Key == app.Key);
        SluiceServices.Firewall.Unblock(app);
        Changed(app, " is unblocked.");
    }

    public static void Allow(AppRef app)
    {
        Settings.BlockedApps.RemoveAll(a => a.Key == app.Key);
        if (!IsAllowed(app.Key)) Settings.AllowedApps.Add(app);
        SluiceServices.Firewall.Allow(app);
        Changed(app, " is on the allow-list.");
    }

    /// <summary>Takes an app off the allow-list, so Ask and Lockdown hold it again.</summary>
    public static void Remove(AppRef app)
    {
        Settings.AllowedApps.RemoveAll(a => a.Key == app.Key);
        ApplyMode();
        Changed(app, " is off the allow-list.");
    }

    /// <summary>Puts the connection mode and both lists in force; Ask and Lockdown need access.</summary>
    public static void ApplyMode() => SluiceServices.Firewall.ApplyMode(Settings.FirewallMode,
        Settings.AllowedApps, Settings.BlockedApps, SluiceServices.License.HasAccess);

    private static void Changed(AppRef app, string message)
    {
        SluiceServices.Log.Log(LogKind.Firewall, app.DisplayName + message, app.Key);
        SluiceServices.SettingsChanged();
    }
}
