/*
 * Tracks a trial that begins once registration is reported, keeping a start time and a latest-seen
 * time in a registry store and a file store. Refresh runs from the constructor: it reads every
 * store, takes the earliest start and the latest sighting, and computes whether time remains. It
 * then writes the merged record back to each store and reports the result. Records are encrypted
 * with machine-scope DPAPI plus fixed entropy, so a blob that fails to decrypt or parse marks the
 * trial as tampered and ends it. Describe turns the computed state into one user-facing sentence.
 */
namespace Sluice.Core.Licensing;

using System.Security.Cryptography;
using System.Text;

/// <summary>The two numbers Sluice keeps about its trial: when it started and the latest time we saw evidence of that.</summary>
/// <param name="StartedUtc">When the trial began.</param>
/// <param name="LastSeenUtc">Latest evidence the clock is treated as real time (see <see cref="SluiceTrial.Refresh"/>).</param>
public sealed record TrialRecord(DateTime StartedUtc, DateTime LastSeenUtc);

/// <summary>
///     Sluice's trial of the sanctioned build, and its record.
/// </summary>
/// <remarks>
///     <para>
///         The record is written to every store; the earliest start and the latest sighting win, so
///         clearing one store does not restart the trial.
///     </para>
///     <para>
///         A record that cannot be read back counts as tampering and ends the trial. A clock set back
///         gains nothing, because the latest sighting is kept.
///     </para>
///     <para>
///         Until registration the trial does not start and Sluice reports it as inactive.
///     </para>
/// </remarks>
public sealed class SluiceTrial
{
    /// <summary>Length of Sluice's free trial.</summary>
    public static readonly TimeSpan Length = TimeSpan.FromDays(14);

    /// <summary>
    /// Mixed into DPAPI as extra entropy. Encode and Decode must use the same bytes, or every
    /// existing record would read as tampered.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SelroNix.Sluice.Trial");
    private readonly IReadOnlyList<ITrialStore> _stores;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Called on every IsRegistered read and every Refresh, so registration can change between
    /// calls.
    /// </summary>
    private readonly Func<bool> _registered;

    /// <summary>The real instance: registry then file store, real clock, registry-backed registration.</summary>
    public SluiceTrial()
        : this(
            [new RegistryTrialStore(), new FileTrialStore()],
            () => DateTime.UtcNow,
            () => SelroNix.Ui.AppRegistration.IsRegistered(SelroNix.Ui.AppRegistration.AppCodeFor("sluice"))) { }

    /// <summary>Test seam: swap the stores, the clock and the registration answer.</summary>
    public SluiceTrial(IReadOnlyList<ITrialStore> stores, Func<DateTime> utcNow, Func<bool>? registered = null)
    {
        this._stores = stores;
        this._utcNow = utcNow;
        // With no registration callback, the instance behaves as registered.
        this._registered = registered ?? (() => true);
        // Every property is set here, so a new instance is ready at once. When registered,
        // construction also writes to the stores.
        this.Refresh();
    }

    /// <summary>Whether registration has happened.</summary>
    public bool IsRegistered => this._registered();

    /// <summary>When the trial began. Equals now until first use, pulled forward if an older one is recorded.</summary>
    public DateTime StartedUtc { get; private set; }

    /// <summary>StartedUtc + <see cref="Length"/>.</summary>
    public DateTime EndsUtc => this.StartedUtc + SluiceTrial.Length;

    /// <summary>Whether Sluice still runs: registered and inside the two weeks.</summary>
    public bool IsActive { get; private set; }

    /// <summary>Days left, whole, rounded up so a day is only ever spent when the day is.</summary>
    public int DaysLeft { get; private set; }

    /// <summary>Sync the stores with reality and recompute.</summary>
    public void Refresh()
    {
        var now = this._utcNow();
        if (!this._registered())
        {
            this.StartedUtc = now; // placeholder: nothing of the trial exists before registration
            this.IsActive = false;
            // Shows the full 14 days that registration would grant.
            this.DaysLeft = (int)SluiceTrial.Length.TotalDays;
            return;
        }

        var records = new List<TrialRecord>();
        var tampered = false;
        foreach (var store in this._stores)
        {
            try
            {
                // A store with no record returns null without the flag. One whose blob fails to
                // decode returns null with the flag set.
                var r = store.Read(out var bad);
                // One bad store is enough to end the trial, even if the other reads cleanly.
                tampered |= bad;
                if (r != null)
                {
                    records.Add(r);
                }
            }
            catch (Exception)
            {
                // this store is unreadable; the rest still speak
            }
        }

        if (tampered)
        {
            // Putting the start a full Length back makes EndsUtc equal now. Nothing is written
            // back, so the bad blob stays and later refreshes end the trial again.
            this.StartedUtc = now - SluiceTrial.Length; // the whole trial, not just this moment
            this.IsActive = false;
            this.DaysLeft = 0;
            return;
        }

        // The earliest start wins, so clearing the newer store cannot reset the trial. With no
        // records at all, the trial starts now.
        this.StartedUtc = records.Count == 0 ? now : records.Min(r => r.StartedUtc);
        var seen = records.Count == 0 ? now : records.Max(r => r.LastSeenUtc);
        // Seen never moves backwards. Example: a stored sighting on day 10 with the clock rolled
        // back to day 3 keeps seen at day 10, leaving 4 days.
        if (now > seen)
        {
            seen = now;
        }

        var left = this.EndsUtc - seen;
        this.IsActive = left > TimeSpan.Zero;
        // Rounded up: 3.2 days left shows 4, and zero or less makes the trial inactive with 0
        // days.
        this.DaysLeft = this.IsActive ? (int)Math.Ceiling(left.TotalDays) : 0;

        // The merged record goes to every store, restoring any that was cleared. A failing write
        // leaves that store stale but does not stop the rest.
        var rec = new TrialRecord(this.StartedUtc, seen);
        foreach (var store in this._stores)
        {
            try
            {
                store.Write(rec);
            }
            catch (Exception)
            {
                // best effort
            }
        }

        // Reached only on a clean read; the unregistered and tampered paths return before
        // reporting.
        SelroNix.Ui.AppRegistration.ReportTrial("SLU", this.StartedUtc, this.DaysLeft, this.IsActive);
    }

    /// <summary>One plain English line for the Trial tab.</summary>
    public string Describe()
    {
        if (!this.IsRegistered)
        {
            // Length.TotalDays formatted with "0" prints 14.
            return $"Not registered yet: register with the email you downloaded Sluice with to start your {SluiceTrial.Length.TotalDays:0}-day free trial.";
        }

        // The end date is shown in local time, and exactly one day left reads "1 day" rather than
        // "1 days".
        return this.IsActive
            ? $"Free trial: {this.DaysLeft} day{(this.DaysLeft == 1 ? "" : "s")} left (ends {this.EndsUtc.ToLocalTime():d MMM yyyy}). Everything works until then."
            : $"The {SluiceTrial.Length.TotalDays:0}-day trial ended on {this.EndsUtc.ToLocalTime():d MMM yyyy}.";
    }

    // --- marshalling for the stores ---

    internal static byte[] Encode(TrialRecord record)
    {
        // Times are stored as whole Unix seconds, so any fraction of a second is dropped on the
        // round trip.
        var text = $"sluice-trial-v1|{new DateTimeOffset(record.StartedUtc).ToUnixTimeSeconds()}|{new DateTimeOffset(record.LastSeenUtc).ToUnixTimeSeconds()}";
        // LocalMachine scope ties the blob to this computer; a copy taken to another machine fails
        // to decrypt and reads as tampered.
        return ProtectedData.Protect(Encoding.UTF8.GetBytes(text), SluiceTrial.Entropy, DataProtectionScope.LocalMachine);
    }

    internal static TrialRecord? Decode(byte[] data)
    {
        try
        {
            var text = Encoding.UTF8.GetString(ProtectedData.Unprotect(data, SluiceTrial.Entropy, DataProtectionScope.LocalMachine));
            var parts = text.Split('|');
            // The version tag and the exact three-part shape are required; anything else returns
            // null, which the stores treat as tampering.
            if (parts.Length != 3 || parts[0] != "sluice-trial-v1")
            {
                return null;
            }

            return new TrialRecord(
                DateTimeOffset.FromUnixTimeSeconds(long.Parse(parts[1])).UtcDateTime,
                DateTimeOffset.FromUnixTimeSeconds(long.Parse(parts[2])).UtcDateTime);
        }
        catch (Exception)
        {
            return null; // garbled blob: the caller reads that as tampering
        }
    }
}

/// <summary>Registry store: shared across Windows profiles, survives reinstalls.</summary>
public sealed class RegistryTrialStore : ITrialStore
{
    private const string KeyPath = @"SOFTWARE\SelroNix\Sluice";

    public TrialRecord? Read(out bool tampered)
    {
        tampered = false;
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KeyPath);
        // A missing key or value, or a value that is not binary, counts as no record rather than
        // tampering.
        if (key?.GetValue("Trial") is not byte[] data)
        {
            return null;
        }

        var r = SluiceTrial.Decode(data);
        // The flag is set only when a blob exists but fails to decode.
        tampered = r == null;
        return r;
    }

    public void Write(TrialRecord record)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(KeyPath);
        key.SetValue("Trial", SluiceTrial.Encode(record), Microsoft.Win32.RegistryValueKind.Binary);
    }
}

/// <summary>File store: %ProgramData%\SelroNix\SLU\trial.dat.</summary>
public sealed class FileTrialStore : ITrialStore
{
    private readonly string _path;

    public FileTrialStore(string? path = null)
    {
        // Tests can pass their own path; otherwise the machine-wide application data folder is
        // used.
        this._path = path
                     ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelroNix", "SLU", "trial.dat");
    }

    public TrialRecord? Read(out bool tampered)
    {
        tampered = false;
        // A missing file is not tampering; an existing file that fails to decode is.
        if (!File.Exists(this._path))
        {
            return null;
        }

        var r = SluiceTrial.Decode(File.ReadAllBytes(this._path));
        tampered = r == null;
        return r;
    }

    public void Write(TrialRecord record)
    {
        // Creates the folders on first write; WriteAllBytes then replaces the whole file.
        Directory.CreateDirectory(Path.GetDirectoryName(this._path)!);
        File.WriteAllBytes(this._path, SluiceTrial.Encode(record));
    }
}
