/*
 * Covers the settings store's save and load round trip and its fallback to defaults, device
 * upserts into an in-memory database, the remote agent and client talking over a loopback TCP
 * port, demo-mode detection and demo data seeding. Each test makes its own temp folder or
 * in-memory database, so no test depends on another's state. The remote test plays a foreign web
 * server on a raw listener to show that a non-agent answer comes back as an error message.
 */
using System.Net;
using System.Net.Sockets;
using Sluice.Core.Demo;
using Sluice.Core.Limits;
using Sluice.Core.Network;
using Sluice.Core.Remote;
using Sluice.Core.Rules;
using Sluice.Core.Settings;
using Sluice.Core.Storage;

namespace Sluice.Core.Tests;

/// <summary>Settings, devices, remote PCs and demo mode.</summary>
public class MachineTests
{
    [Fact]
    public void Settings_saved_and_loaded_keep_their_lists_and_a_bad_file_gives_defaults()
    {
        // The temp folder keeps the real settings untouched. The nested "Sluice" folder is never
        // created here, so the round trip below only passes if the store creates it when saving.
        var folder = Directory.CreateTempSubdirectory("sluice-settings").FullName;
        var store = new SettingsStore(Path.Combine(folder, "Sluice", "settings.json"));
        // No file exists yet, so this is the default settings, and limits start enabled.
        var settings = store.Load();
        Assert.True(settings.LimitsEnabled);
        settings.IncognitoApps.Add(new AppRef { Key = "secret", DisplayName = "Secret" });
        settings.PriorityApps.Add(new AppRef { Key = "game", ExePath = "C:\\game.exe" });
        settings.HiddenApps.Add(new AppRef { Key = "noise" });
        settings.Groups.Add(new AppGroup { Name = "Work", Step = 4, Apps = [new AppRef { Key = "mail" }] });
        settings.Alerts.Enabled[Alerts.AlertType.Camera] = true;
        // A value the current account never protected must load as a null key rather than throw.
        settings.VirusTotalKeyProtected = "not something this account protected";
        store.Save(settings);

        var loaded = store.Load();
        Assert.True(loaded.IsIncognito("secret") && !loaded.IsIncognito("game"));
        Assert.True(loaded.IsPriority("game"));
        Assert.Equal(["noise"], loaded.HiddenApps.Select(a => a.Key));
        Assert.Equal(("Work", 4, "mail"), (loaded.Groups[0].Name, loaded.Groups[0].Step, loaded.Groups[0].Apps[0].Key));
        Assert.True(loaded.Alerts.IsOn(Alerts.AlertType.Camera));
        Assert.Null(loaded.VirusTotalKey());
        // Setting the key is only exercised on Windows. The reload shows that the key is stored
        // trimmed.
        if (OperatingSystem.IsWindows())
        {
            loaded.SetVirusTotalKey("  abc ");
            store.Save(loaded);
            Assert.Equal("abc", store.Load().VirusTotalKey());
        }

        // Corrupt JSON loads as defaults: the hidden app saved above is gone, and no exception
        // escapes.
        File.WriteAllText(store.FilePath, "{ broken");
        Assert.Empty(store.Load().HiddenApps);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Scanned_devices_are_stored_and_only_new_ones_reported()
    {
        using var db = SluiceDatabase.InMemory();
        var devices = await new DemoPc("1.0").ScanDevicesAsync();
        Assert.DoesNotContain(devices, d => d.Name is null); // the one gone a day is left out
        var now = DateTime.UtcNow;
        // On the first upsert every scanned device counts as new, so the returned list is as long
        // as the input.
        Assert.Equal(devices.Count, db.UpsertDevices(devices, now).Count);

        // Same MAC with a null name and a new IP. Nothing is reported as new. The stored row takes
        // the new IP but keeps the earlier name, so a null name never overwrites a known one.
        var renamed = devices[0] with { Name = null, Ip = "192.168.1.200" };
        Assert.Empty(db.UpsertDevices([renamed], now.AddMinutes(1)));
        var stored = db.Devices()[0];
        Assert.Equal((devices[0].Mac, "192.168.1.200", devices[0].Name), (stored.Mac, stored.Ip, stored.Name));
        // A first octet of 02 sets the locally administered bit, which marks a randomised MAC. An
        // octet of 00 does not set it.
        Assert.True(ArpTable.IsRandomised("02:1a:7c:3e:00:01"));
        Assert.False(ArpTable.IsRandomised("00:1a:7c:3e:00:01"));
        // Bytes are written as two lower-case hex digits each, joined by colons.
        Assert.Equal("0a:ff", ArpTable.FormatMac([0x0a, 0xff]));
    }

    [Fact]
    public async Task A_remote_agent_answers_the_right_token_and_locks_out_a_guesser()
    {
        // Binding to port 0 lets the OS pick a free port. The listener is stopped so the agent can
        // bind that port, and it is started again later to act as a foreign server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var token = RemoteAgent.NewToken();
        // Tokens are 32 characters long.
        Assert.Equal(32, token.Length);
        var summary = DemoData.RemoteSummary(DateTime.UtcNow, "1.0");
        using var agent = new RemoteAgent(port, token, () => summary, "127.0.0.1");

        var (got, error) = await RemoteClient.FetchAsync("127.0.0.1", port, token);
        Assert.Null(error);
        Assert.Equal((summary.Machine, summary.TopApps.Count), (got!.Machine, got.TopApps.Count));

        // Five wrong guesses each get the plain wrong-token message. After that, even the correct
        // token is answered with a lockout.
        for (var i = 0; i < 4; i++) Assert.Equal("Wrong access token.", (await RemoteClient.FetchAsync("127.0.0.1", port, "guess")).Error);
        Assert.Equal("Wrong access token.", (await RemoteClient.FetchAsync("127.0.0.1", port, "guess")).Error);
        Assert.StartsWith("Locked out", (await RemoteClient.FetchAsync("127.0.0.1", port, token)).Error);

        // Another web service on the port: its page becomes a message, not an exception.
        listener.Start();
        // The fetch is started before the connection is accepted, so the client is already
        // connecting while the test plays the server side by hand.
        var fetch = RemoteClient.FetchAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, token);
        using (var web = await listener.AcceptTcpClientAsync())
        {
            // The client's request is read first, and then an HTML page is sent back. The fetch
            // must turn this into an Error string instead of throwing.
            await web.GetStream().ReadAsync(new byte[4096]);
            await web.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 6\r\n\r\n<html>"u8.ToArray());
            Assert.NotNull((await fetch).Error);
        }
        listener.Stop();

        Assert.True(RemoteAgent.IsLocalNetwork(IPAddress.Parse("172.20.1.1")));
        Assert.True(RemoteAgent.IsLocalNetwork(IPAddress.Parse("fd00::1")));
        Assert.False(RemoteAgent.IsLocalNetwork(IPAddress.Parse("172.32.1.1")));
        var demo = new DemoPc("1.0");
        // In demo mode, a remote PC fetch always reports the machine as offline.
        Assert.Equal("Offline (no answer).", (await demo.FetchRemoteAsync(new RemotePc { Address = "10.0.0.1" })).Error);
    }

    [Fact]
    public void Demo_mode_is_detected_from_the_argument_or_the_variable()
    {
        // The argument matches regardless of case, and the variable is trimmed and accepts "1" or
        // "True". "yes" and a "--demo=1" argument are both rejected.
        Assert.True(DemoMode.Detect(null, ["Sluice.exe", "--DEMO"]));
        Assert.True(DemoMode.Detect(" 1 ", []));
        Assert.True(DemoMode.Detect("True", []));
        Assert.False(DemoMode.Detect("yes", ["--demo=1"]));
        Assert.False(DemoMode.Detect(null, []));
    }

    [Fact]
    public void Demo_data_seeds_every_table_the_screens_read()
    {
        using var db = SluiceDatabase.InMemory();
        var now = DateTime.UtcNow;
        DemoData.Seed(db, now, "1.0");
        // Seeding registers exactly one known app per demo app, and it fills usage, connections,
        // devices and alerts, so every screen has data.
        Assert.Equal(DemoData.Apps.Count, db.KnownApps().Count);
        Assert.NotEmpty(db.UsageByApp(now.AddDays(-7), now));
        Assert.NotEmpty(db.Connections(now.AddDays(-1)));
        Assert.NotEmpty(db.Devices());
        Assert.True(db.UnreadAlerts() > 0);
        // A trial created for demo mode is active as of the given time.
        Assert.True(DemoData.CreateTrial(now).IsActive);
    }
}
