/*
 * A background thread, started by the constructor, polls the current user's capability consent
 * records for the webcam and the microphone every five seconds. It raises an alert for each
 * program that is in use now but was not at the previous poll. Every sixth poll it also reads the
 * connected Wi-Fi through wlanapi, records the access point in the database and compares it with
 * earlier records for the same network name. It alerts when security weakens, or when a new
 * address's leading characters match none seen before. The thread replaces the camera and
 * microphone sets in fields that the public properties read, and Dispose stops the loop.
 */
using Microsoft.Win32;
using Sluice.Core.Alerts;
using Sluice.Core.Storage;

namespace Sluice.Core.Security;

/// <summary>
/// Watches the things that do not show up as network traffic: whether a program is using the camera
/// or the microphone, and whether the Wi-Fi network in use has changed since before.
///
/// The camera and microphone come from Windows' own record of which program last used them
/// (HKCU\...\CapabilityAccessManager\ConsentStore). Reading that uses no elevation, and it names the
/// program.
/// </summary>
public sealed class PrivacyWatcher : IDisposable
{
    private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";
    private readonly AlertCenter _alerts;
    private readonly SluiceDatabase _db;
    /// <summary>
    /// _stop ends the loop and, through its wait handle, also cuts the five-second wait short, so
    /// Dispose does not sit out the interval.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;

    public PrivacyWatcher(AlertCenter alerts, SluiceDatabase db)
    {
        _alerts = alerts;
        _db = db;
        // As a background thread it never keeps the process alive, even if Dispose is not called.
        _thread = new Thread(Run) { IsBackground = true, Name = "Sluice privacy watcher" };
        _thread.Start();
    }

    /// <summary>Who is using the camera right now.</summary>
    public IReadOnlyCollection<string> CameraInUse => _camera ?? new HashSet<string>();
    /// <summary>Who is using the microphone right now.</summary>
    public IReadOnlyCollection<string> MicrophoneInUse => _microphone ?? new HashSet<string>();

    /// <summary>
    /// These are null until the first poll. CheckDevice treats null as having no baseline and
    /// raises nothing, so programs already using a device when the watcher starts are not reported.
    /// Each poll assigns a newly built set, so a reader holding the old one sees no further
    /// changes.
    /// </summary>
    private HashSet<string>? _camera, _microphone;

    private void Run()
    {
        // A program that merely started using the microphone and then stopped between two checks would be
        // missed, so the interval is short. Reading a few small registry keys costs nothing.
        var pass = 0;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                _camera = CheckDevice("webcam", _camera, AlertType.Camera, "camera");
                _microphone = CheckDevice("microphone", _microphone, AlertType.Microphone, "microphone");
                // The counter starts at 0, so Wi-Fi is checked on the first pass and then on
                // passes 6, 12 and so on, roughly every 30 seconds with the five-second wait.
                if (pass % 6 == 0) CheckWifi();
            }
            catch (Exception) { /* privacy reading is best-effort */ }
            // An exception in one check skips the remaining checks for that pass only. The counter
            // and the wait still run, so the schedule keeps going.
            pass++;
            // WaitOne returns as soon as _stop is cancelled, and the loop condition then ends the
            // thread.
            _stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
        }
    }

    private HashSet<string> CheckDevice(string capability, HashSet<string>? before, AlertType type, string word)
    {
        var usingNow = InUse(capability);
        // Only programs in the new set and absent from the previous one alert. A program that
        // stays in use alerts once, and one that stops and starts again can alert again, within
        // AlertCenter's cooldown keyed by its name.
        if (before is not null)
            foreach (var app in usingNow.Where(a => !before.Contains(a)))
                _alerts.Raise(type, $"{app} started using the {word}", $"Windows reports {app} is using the {word} now.",
                    evidence: app, cooldown: TimeSpan.FromMinutes(10));
        return usingNow;
    }

    /// <summary>
    /// Programs that are using the capability right now: those whose start time has not yet been
    /// followed by a stop time.
    /// </summary>
    internal static HashSet<string> InUse(string capability)
    {
        // Case-insensitive, so names differing only in case count as one program.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var root = Registry.CurrentUser.OpenSubKey(ConsentStore + capability);
        // An absent capability key gives an empty set, which reads as nothing in use.
        if (root is null) return result;

        foreach (var name in root.GetSubKeyNames())
        {
            // Programs that are not Store apps are listed one level further down, with # in place of \.
            if (name == "NonPackaged")
            {
                using var nonPackaged = root.OpenSubKey(name);
                foreach (var sub in nonPackaged?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var key = nonPackaged!.OpenSubKey(sub);
                    // A subkey "C:#Tools#app.exe" becomes "C:\Tools\app.exe" and then "app". Two
                    // programs with the same file name in different folders merge into one entry.
                    if (IsActive(key)) result.Add(Path.GetFileNameWithoutExtension(sub.Replace('#', '\\')));
                }
                continue;
            }

            using var app = root.OpenSubKey(name);
            if (IsActive(app))
            {
                // A Store package's key is named by its package family, e.g. Microsoft.Zoom_8wekyb3d8bbwe.
                var pkg = name.Split('_')[0].Split('.');
                // For example, "Vendor.App_abc" splits to "Vendor.App" and then to "App". A name
                // with neither '_' nor '.' is used whole.
                result.Add(pkg[^1]);
            }
        }
        return result;
    }

    private static bool IsActive(RegistryKey? key)
    {
        if (key is null) return false;
        // A missing value counts as 0.
        var start = Convert.ToInt64(key.GetValue("LastUsedTimeStart") ?? 0L);
        var stop = Convert.ToInt64(key.GetValue("LastUsedTimeStop") ?? 0L);
        // Start 100 with stop 0 is active, and start 100 with stop 150 has finished. Start 0 means
        // the program never used the device.
        return start > 0 && stop < start;
    }

    /// <summary>
    /// The Wi-Fi check. An evil twin is a second access point taking the name of a network you use.
    /// A new mac address for a familiar name is normal (a new router, a new mesh point); a downgrade in
    /// the security or a new maker of hardware is what is worth saying, and is what this says.
    /// </summary>
    private void CheckWifi()
    {
        var connected = Wlan.CurrentConnection();
        // When not on Wi-Fi nothing is recorded, so a disconnected pass leaves the history
        // unchanged.
        if (connected is null) return;
        var (ssid, mac, auth) = connected.Value;

        // History is read before the current sighting is saved, so the current address and
        // security are not part of what they are compared against. The save still happens on a
        // first sighting, giving the next visit a baseline.
        var before = _db.WifiNetworks(ssid);
        _db.SaveWifiNetwork(ssid, mac, auth, DateTime.UtcNow);

        if (before.Count == 0) return;                    // nothing to compare this one against
        var knownSecurity = before.Select(k => k.Auth).Distinct().ToList();

        if (!knownSecurity.Contains(auth))
        {
            // Security going down is the evilest twin of all. Going up (WPA2 to WPA3) is normal.
            if (Wlan.Strength(auth) < knownSecurity.Max(Wlan.Strength))
            {
                _alerts.Raise(AlertType.EvilTwin, $"\"{ssid}\" is using weaker security than before",
                    $"You're connected with {Wlan.AuthName(auth)}; this network normally uses {string.Join(" / ", knownSecurity.Select(Wlan.AuthName))}. " +
                    $"Someone may be imitating it. Disconnect if you're not expecting this.",
                    evidence: ssid + mac, cooldown: TimeSpan.FromHours(6));
                // Returning here keeps one connection from also producing the new-maker alert. A
                // rise in security falls through to that check.
                return;
            }
        }

        // Only an address never recorded for this network name is considered, and addresses that
        // ArpTable.IsRandomised flags are skipped.
        if (before.All(k => k.Bssid != mac) && !Sluice.Core.Network.ArpTable.IsRandomised(mac))
        {
            // The maker is the first three bytes of the mac address.
            var prefix = mac[..8];
            // The alert fires only if no earlier record shares the first eight characters of the
            // formatted address. A new address that shares them passes quietly.
            if (before.All(k => k.Bssid[..8] != prefix))
                _alerts.Raise(AlertType.EvilTwin, $"New access point for \"{ssid}\"",
                    $"Connected to {mac}, from a different maker than the access points seen before for this network. " +
                    $"Normal if you've added or replaced a router or mesh point.",
                    evidence: ssid + mac, cooldown: TimeSpan.FromDays(1));
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Join waits at most three seconds and returns even if a pass is still running.
        _thread.Join(TimeSpan.FromSeconds(3));
    }
}

/// <summary>The Wi-Fi the computer is connected to right now, through wlanapi.dll.</summary>
internal static class Wlan
{
    private const int ClientVersion2 = 2;
    private const int OpConnectionAttributes = 7;        // WLAN_INTF_OPCODE_CURRENT_CONNECTION

    [System.Runtime.InteropServices.DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(int clientVersion, nint reserved, out int negotiatedVersion, out nint handle);
    [System.Runtime.InteropServices.DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(nint handle, nint reserved);
    [System.Runtime.InteropServices.DllImport("wlanapi.dll")]
    private static extern int WlanEnumInterfaces(nint handle, nint reserved, out nint list);
    [System.Runtime.InteropServices.DllImport("wlanapi.dll")]
    private static extern int WlanQueryInterface(nint handle, ref Guid interfaceGuid, int opCode, nint reserved, out int dataSize, out nint data, out int opcodeValueType);
    [System.Runtime.InteropServices.DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(nint memory);

    /// <summary>The access point and security the computer is on, or null when not on Wi-Fi.</summary>
    public static (string Ssid, string Mac, int Auth)? CurrentConnection()
    {
        // Any non-zero result from these calls means failure and gives null.
        if (WlanOpenHandle(ClientVersion2, 0, out _, out var handle) != 0) return null;
        try
        {
            if (WlanEnumInterfaces(handle, 0, out var list) != 0) return null;
            try
            {
                // WLAN_INTERFACE_INFO_LIST: dwNumberOfItems at 0, then items of 532 bytes each. The GUID is
                // the first 16 of those, and a connected interface's state at 528 is 1.
                var count = System.Runtime.InteropServices.Marshal.ReadInt32(list);
                for (var i = 0; i < count; i++)
                {
                    var item = list + 8 + i * 532;
                    var guid = System.Runtime.InteropServices.Marshal.PtrToStructure<Guid>(item);
                    var state = System.Runtime.InteropServices.Marshal.ReadInt32(item, 528);
                    // Disconnected interfaces and failed queries are skipped. The first interface
                    // that is connected and answers the query is returned, so with two adapters
                    // only one is reported.
                    if (state != 1 || WlanQueryInterface(handle, ref guid, OpConnectionAttributes, 0,
                            out _, out var data, out _) != 0) continue;
                    // WLAN_CONNECTION_ATTRIBUTES: the current association at 520:
                    // a ulong length then a 32-byte UTF-8 ssid; the bssid at 560; the authentication at 596.
                    try
                    {
                        // The length is capped at 32, so the copy never reads past the 32-byte
                        // SSID field.
                        var length = Math.Min(32, System.Runtime.InteropServices.Marshal.ReadInt32(data, 520));
                        var ssid = new byte[length];
                        System.Runtime.InteropServices.Marshal.Copy(data + 524, ssid, 0, length);
                        var bssid = new byte[6];
                        System.Runtime.InteropServices.Marshal.Copy(data + 560, bssid, 0, 6);
                        var auth = System.Runtime.InteropServices.Marshal.ReadInt32(data, 596);
                        // Returning inside the try still runs each finally, which frees the
                        // attributes, then the interface list, then closes the handle.
                        return (System.Text.Encoding.UTF8.GetString(ssid), Sluice.Core.Network.ArpTable.FormatMac(bssid), auth);
                    }
                    finally { WlanFreeMemory(data); }
                }
                return null;
            }
            finally { WlanFreeMemory(list); }
        }
        finally { WlanCloseHandle(handle, 0); }
    }

    /// <summary>dot11_auth_algorithm, by name.</summary>
    public static string AuthName(int auth) => auth switch
    {
        1 => "no password (open)",
        2 => "WEP",
        3 => "WPA-Enterprise",
        4 => "WPA-Personal",
        6 => "WPA2-Enterprise",
        7 => "WPA2-Personal",
        8 or 11 => "WPA3-Enterprise",
        9 => "WPA3-Personal",
        10 => "Enhanced Open",
        _ => "security type " + auth
    };

    /// <summary>How much an access point protects you, so that a drop can be seen.</summary>
    public static int Strength(int auth) => auth switch
    {
        1 => 0,
        2 => 1,
        10 => 2,
        3 or 4 => 3,
        6 or 7 => 4,
        8 or 9 or 11 => 5,
        _ => 3,
    };
}
