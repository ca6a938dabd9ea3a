/*
 * Stores the monitor's apps, hourly traffic, host names, activity, alerts, devices, file
 * fingerprints, reputation results and Wi-Fi networks in one SQLite database, reached through a
 * single connection opened in the constructor. Every use of that connection is serialized by one
 * lock: writes run through Write, which wraps a callback in a transaction, and reads run through
 * Query, which reads all rows into a list before the lock is released. Inside a write callback,
 * Command builds a command whose parameters are bound by position, and Run fills them in that same
 * order and executes. Times are stored as Unix seconds, and traffic is summed into whole-hour
 * buckets numbered by seconds divided by 3600. Prune removes rows older than each table's
 * retention window.
 */
namespace Sluice.Core.Storage;

using System.Data.Common;
using Microsoft.Data.Sqlite;
using Sluice.Core.Alerts;
using Sluice.Core.Traffic;

public sealed class SluiceDatabase : IDisposable
{
    /// <summary>
    /// The ":memory:" path skips directory creation. With pooling off, the connection held here is
    /// the only one for the instance, so an in-memory database lasts exactly as long as this
    /// object.
    /// </summary>
    public SluiceDatabase(string path)
    {
        IsInMemory = path == MemoryPath;
        if (!IsInMemory) Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var builder = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
        _db = new SqliteConnection(builder.ToString());
        _db.Open();

        // CREATE IF NOT EXISTS lets an existing file be reopened unchanged. The usage and
        // connections tables have a primary key that includes the hour, so each key holds at most
        // one row per hour for the upserts to add into. The hour and at indexes serve both range
        // queries and Prune's deletes.
        Execute("""
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;

            CREATE TABLE IF NOT EXISTS apps (
                key TEXT PRIMARY KEY, exe_path TEXT, name TEXT NOT NULL, first_seen INTEGER NOT NULL, last_seen INTEGER NOT NULL);

            CREATE TABLE IF NOT EXISTS usage (
                app_key TEXT NOT NULL, hour INTEGER NOT NULL, down INTEGER NOT NULL, up INTEGER NOT NULL,
                PRIMARY KEY (app_key, hour));
            CREATE INDEX IF NOT EXISTS usage_hour ON usage (hour);

            CREATE TABLE IF NOT EXISTS connections (
                app_key TEXT NOT NULL, remote TEXT NOT NULL, port INTEGER NOT NULL, protocol INTEGER NOT NULL,
                hour INTEGER NOT NULL, down INTEGER NOT NULL, up INTEGER NOT NULL,
                PRIMARY KEY (app_key, remote, port, protocol, hour));
            CREATE INDEX IF NOT EXISTS connections_hour ON connections (hour);

            CREATE TABLE IF NOT EXISTS hosts (ip TEXT PRIMARY KEY, name TEXT, resolved_at INTEGER NOT NULL);

            CREATE TABLE IF NOT EXISTS activity (
                id INTEGER PRIMARY KEY AUTOINCREMENT, at INTEGER NOT NULL, kind TEXT NOT NULL,
                app_key TEXT, app_name TEXT, message TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS activity_at ON activity (at);
            """);
        // Runs as a second script on the same connection, after the core tables exist.
        CreateSecurityTables();
    }

    /// <summary>
    /// Prune uses these windows to find its cutoffs. The hosts table reuses ConnectionRetention,
    /// measured against resolved_at.
    /// </summary>
    public static readonly TimeSpan AlertRetention = TimeSpan.FromDays(90);
    public static readonly TimeSpan UsageRetention = TimeSpan.FromDays(400);
    public static readonly TimeSpan ConnectionRetention = TimeSpan.FromDays(30);
    public static readonly TimeSpan ActivityRetention = TimeSpan.FromDays(90);

    /// <summary>
    /// Resolves to a Sluice folder under the user's local application data; the constructor creates
    /// that folder if it is missing.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sluice", "sluice.db");

    /// <summary>
    /// Fingerprints are keyed by path, which callers store lowercased. Wi-Fi networks are keyed by
    /// the (ssid, bssid) pair, and reputation results by hash. A new alert starts unread through
    /// the column default.
    /// </summary>
    private void CreateSecurityTables() => Execute("""
        CREATE TABLE IF NOT EXISTS alerts (
            id INTEGER PRIMARY KEY AUTOINCREMENT, at INTEGER NOT NULL, type INTEGER NOT NULL,
            title TEXT NOT NULL, detail TEXT NOT NULL, app_key TEXT, read INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX IF NOT EXISTS alerts_at ON alerts (at);
        CREATE TABLE IF NOT EXISTS devices (
            mac TEXT PRIMARY KEY, ip TEXT NOT NULL, name TEXT, vendor TEXT, first_seen INTEGER NOT NULL, last_seen INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS fingerprints (
            path TEXT PRIMARY KEY, sha256 TEXT NOT NULL, size INTEGER NOT NULL, write_time INTEGER NOT NULL, signer TEXT);
        CREATE TABLE IF NOT EXISTS wifi_networks (
            ssid TEXT NOT NULL, bssid TEXT NOT NULL, auth INTEGER NOT NULL, first_seen INTEGER NOT NULL, last_seen INTEGER NOT NULL,
            PRIMARY KEY (ssid, bssid));
        CREATE TABLE IF NOT EXISTS reputation (
            sha256 TEXT PRIMARY KEY, malicious INTEGER NOT NULL, suspicious INTEGER NOT NULL, total INTEGER NOT NULL, checked_at INTEGER NOT NULL);
        """);

    // ---- Alerts ---------------------------------------------------------

    /// Inserts an alert and returns its id.
    public long AddAlert(Alert alert)
    {
        // Write takes an Action, so the new id is passed out through this captured local.
        long id = 0;
        Write(tx =>
        {
            // ExecuteScalar returns the first value produced, and the INSERT produces no rows, so
            // the value comes from the SELECT. last_insert_rowid is per connection, and the lock
            // keeps any other insert from running in between.
            using var cmd = Command(tx, """
                INSERT INTO alerts (at, type, title, detail, app_key, read) VALUES ($at, $type, $title, $detail, $app, 0);
                SELECT last_insert_rowid();
                """, "$at", "$type", "$title", "$detail", "$app");
            // Values are listed in the same order as the parameter names above; a null AppKey
            // becomes DBNull so the column stores SQL NULL.
            object?[] values = [ToUnix(alert.AtUtc), (int)alert.Type, alert.Title, alert.Detail, alert.AppKey];
            for (int i = 0; i < values.Length; i++) cmd.Parameters[i].Value = values[i] ?? DBNull.Value;
            id = (long)cmd.ExecuteScalar()!;
        });
        return id;
    }

    /// <summary>
    /// When unreadOnly is false, $unread = 0 makes the second condition true for every row. Results
    /// are newest-inserted first, capped at limit, and filtered on whole seconds.
    /// </summary>
    public IReadOnlyList<Alert> Alerts(DateTime fromUtc, bool unreadOnly = false, int limit = 1000) =>
        Query("""
            SELECT id, at, type, title, detail, app_key, read FROM alerts
            WHERE at >= $from AND ($unread = 0 OR read = 0) ORDER BY id DESC LIMIT $limit
            """,
            r => new Alert(r.GetInt64(0), FromUnix(r.GetInt64(1)), (AlertType)r.GetInt32(2), r.GetString(3),
                r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5), r.GetInt32(6) != 0),
            ("$from", ToUnix(fromUtc)), ("$unread", unreadOnly ? 1 : 0), ("$limit", limit));

    /// <summary>
    /// COUNT always yields exactly one row, so Single cannot fail here.
    /// </summary>
    public int UnreadAlerts() => Query("SELECT COUNT(*) FROM alerts WHERE read = 0", r => r.GetInt32(0)).Single();

    /// <summary>
    /// Marks every unread alert read in a single transaction.
    /// </summary>
    public void MarkAlertsRead() => Write(tx =>
    {
        using var cmd = Command(tx, "UPDATE alerts SET read = 1 WHERE read = 0");
        cmd.ExecuteNonQuery();
    });

    /// <summary>
    /// Runs inside the caller's transaction and only from Prune. Alerts whose time is more than 90
    /// days before nowUtc are deleted.
    /// </summary>
    private void PruneAlerts(SqliteTransaction tx, DateTime nowUtc)
    {
        using var cmd = Command(tx, "DELETE FROM alerts WHERE at < $t", "$t");
        Run(cmd, ToUnix(nowUtc - AlertRetention));
    }

    // ---- Devices --------------------------------------------------------

    /// Upserts devices seen in a scan and returns the MACs not seen before.
    public IReadOnlyList<string> UpsertDevices(IEnumerable<DeviceRow> devices, DateTime nowUtc)
    {
        // Read through Query before the write transaction starts, so the set reflects the table
        // before this batch. Query's commands carry no transaction, so this read is kept outside
        // Write's callback. Comparison ignores case.
        var known = Query("SELECT mac FROM devices", r => r.GetString(0)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = new List<string>();
        Write(tx =>
        {
            // A new MAC gets first_seen and last_seen both set to now. An existing one keeps
            // first_seen, takes the new ip and last_seen, and keeps its old name or vendor when
            // the scan supplies null for that field.
            using var cmd = Command(tx, """
                INSERT INTO devices (mac, ip, name, vendor, first_seen, last_seen) VALUES ($mac, $ip, $name, $vendor, $now, $now)
                ON CONFLICT (mac) DO UPDATE SET ip = excluded.ip, name = COALESCE(excluded.name, name),
                    vendor = COALESCE(excluded.vendor, vendor), last_seen = excluded.last_seen
                """, "$mac", "$ip", "$name", "$vendor", "$now");
            foreach (var d in devices)
            {
                Run(cmd, d.Mac, d.Ip, d.Name, d.Vendor, ToUnix(nowUtc));
                if (known.Add(d.Mac)) added.Add(d.Mac);
            }
        });
        return added;
    }

    /// Stores devices with explicit first- and last-seen times.
    internal void InsertDevices(IEnumerable<DeviceRow> devices) => Write(tx =>
    {
        using var cmd = Command(tx, "INSERT OR REPLACE INTO devices (mac, ip, name, vendor, first_seen, last_seen) VALUES ($mac, $ip, $name, $vendor, $first, $last)",
            "$mac", "$ip", "$name", "$vendor", "$first", "$last");
        foreach (var d in devices)
            Run(cmd, d.Mac, d.Ip, d.Name, d.Vendor, ToUnix(d.FirstSeenUtc), ToUnix(d.LastSeenUtc));
    });

    /// <summary>
    /// Most recently seen devices come first; name and vendor may be null.
    /// </summary>
    public IReadOnlyList<DeviceRow> Devices() => Query(
        "SELECT mac, ip, name, vendor, first_seen, last_seen FROM devices ORDER BY last_seen DESC",
        r => new DeviceRow(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2),
            r.IsDBNull(3) ? null : r.GetString(3), FromUnix(r.GetInt64(4)), FromUnix(r.GetInt64(5))));

    // ---- Fingerprints, reputation, Wi-Fi baseline ------------------------

    public FileFingerprint? Fingerprint(string path) => Query(
        "SELECT path, sha256, size, write_time, signer FROM fingerprints WHERE path = $path",
        r => new FileFingerprint(r.GetString(0), r.GetString(1), r.GetInt64(2), FromUnix(r.GetInt64(3)),
            r.IsDBNull(4) ? null : r.GetString(4)),
        ("$path", path.ToLowerInvariant())).SingleOrDefault();

    /// <summary>
    /// Replaces any earlier fingerprint stored for the same lowercased path.
    /// </summary>
    public void SaveFingerprint(FileFingerprint print) => Write(tx =>
    {
        using var cmd = Command(tx, "INSERT OR REPLACE INTO fingerprints (path, sha256, size, write_time, signer) VALUES ($p, $h, $s, $w, $g)",
            "$p", "$h", "$s", "$w", "$g");
        Run(cmd, print.Path.ToLowerInvariant(), print.Sha256, print.Size, ToUnix(print.WriteTimeUtc), print.Signer);
    });

    /// <summary>
    /// The mapper casts each tuple to its nullable form so that SingleOrDefault returns null for an
    /// unknown hash instead of a tuple of zeros.
    /// </summary>
    public (int Malicious, int Suspicious, int Total, DateTime CheckedAtUtc)? Reputation(string sha256) => Query(
        "SELECT malicious, suspicious, total, checked_at FROM reputation WHERE sha256 = $h",
        r => ((int Malicious, int Suspicious, int Total, DateTime CheckedAtUtc)?)(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), FromUnix(r.GetInt64(3))),
        ("$h", sha256)).SingleOrDefault();

    /// <summary>
    /// Replaces the previous result for this hash and stamps checked_at with nowUtc.
    /// </summary>
    public void SaveReputation(string sha256, int malicious, int suspicious, int total, DateTime nowUtc) => Write(tx =>
    {
        using var cmd = Command(tx, "INSERT OR REPLACE INTO reputation (sha256, malicious, suspicious, total, checked_at) VALUES ($h, $m, $s, $t, $at)",
            "$h", "$m", "$s", "$t", "$at");
        Run(cmd, sha256, malicious, suspicious, total, ToUnix(nowUtc));
    });

    /// BSSIDs recorded for a network name.
    public IReadOnlyList<(string Bssid, int Auth)> WifiNetworks(string ssid) => Query(
        "SELECT bssid, auth FROM wifi_networks WHERE ssid = $ssid",
        r => (r.GetString(0), r.GetInt32(1)),
        ("$ssid", ssid));

    /// <summary>
    /// On a repeat sighting, first_seen is kept while auth and last_seen take the latest values.
    /// </summary>
    public void SaveWifiNetwork(string ssid, string bssid, int auth, DateTime nowUtc) => Write(tx =>
    {
        using var cmd = Command(tx, """
            INSERT INTO wifi_networks (ssid, bssid, auth, first_seen, last_seen) VALUES ($s, $b, $a, $now, $now)
            ON CONFLICT (ssid, bssid) DO UPDATE SET auth = excluded.auth, last_seen = excluded.last_seen
            """, "$s", "$b", "$a", "$now");
        Run(cmd, ssid, bssid, auth, ToUnix(nowUtc));
    });

    // ---- Apps & baseline -------------------------------------------------

    /// Of these app keys, the ones not present in the catalog yet.
    public IReadOnlyList<string> UnknownApps(IReadOnlyCollection<string> keys)
    {
        // An empty input returns at once without reading the apps table. Otherwise keys are
        // matched ignoring case, and the input order is kept in the result.
        if (keys.Count == 0) return [];
        var known = Query("SELECT key FROM apps", r => r.GetString(0)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return keys.Where(k => !known.Contains(k)).ToList();
    }

    public int AppCount() => Query("SELECT COUNT(*) FROM apps", r => r.GetInt32(0)).Single();

    /// <summary>
    /// Each call creates a new, separate database because each instance owns its own connection.
    /// </summary>
    public static SluiceDatabase InMemory() => new(MemoryPath);

    /// <summary>
    /// The constructor compares against this string exactly to decide whether the database is in
    /// memory.
    /// </summary>
    public const string MemoryPath = ":memory:";

    /// <summary>
    /// The single connection used by every method, guarded by _gate.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// SqliteConnection is not thread-safe, so Execute, Write, Query and Dispose all take this
    /// lock.
    /// </summary>
    private readonly object _gate = new();

    /// True when serving the in-memory database.
    public bool IsInMemory { get; }

    // ---- Time ------------------------------------------------------------

    public static long HourOf(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc))
        .ToUnixTimeSeconds() / 3600;

    /// <summary>
    /// The inverse of HourOf at the start of the hour: hour 2 becomes 7200 s, which is 02:00 UTC.
    /// </summary>
    public static DateTime HourStartUtc(long hour) =>
        DateTimeOffset.FromUnixTimeSeconds(hour * 3600).UtcDateTime;

    // ---- Writes ------------------------------------------------------------

    public void RecordApps(IEnumerable<AppIdentity> apps, DateTime nowUtc)
    {
        // Computed once so that every app in the batch shares the same timestamp.
        long now = ToUnix(nowUtc);
        Write(tx =>
        {
            // An existing key keeps first_seen, while exe_path and name are overwritten, even when
            // the new exe_path is null. name is NOT NULL, so a null DisplayName throws, and Write
            // then rolls back the whole batch.
            using var cmd = Command(tx, """
                INSERT INTO apps (key, exe_path, name, first_seen, last_seen) VALUES ($key, $path, $name, $now, $now)
                ON CONFLICT (key) DO UPDATE SET exe_path = excluded.exe_path, name = excluded.name, last_seen = excluded.last_seen
                """, "$key", "$path", "$name", "$now");
            foreach (var app in apps) Run(cmd, app.Key, app.ExePath, app.DisplayName, now);
        });
    }

    public void AddUsage(IEnumerable<UsageDelta> deltas)
    {
        Write(tx =>
        {
            // Adds to the hour bucket instead of replacing it. Example: a stored 100 down and 20
            // up plus a delta of 50 and 5 gives 150 and 25. Each delta carries its own hour.
            using var cmd = Command(tx, """
                INSERT INTO usage (app_key, hour, down, up) VALUES ($key, $hour, $down, $up)
                ON CONFLICT (app_key, hour) DO UPDATE SET down = down + excluded.down, up = up + excluded.up
                """, "$key", "$hour", "$down", "$up");
            foreach (var d in deltas) Run(cmd, d.AppKey, d.Hour, d.DownBytes, d.UpBytes);
        });
    }

    public void AddConnections(IEnumerable<ConnectionDelta> deltas, long hour)
    {
        Write(tx =>
        {
            // One hour applies to the whole batch. Port and protocol are stored as int and are
            // narrowed back to ushort and byte in Connections.
            using var cmd = Command(tx, """
                INSERT INTO connections (app_key, remote, port, protocol, hour, down, up) VALUES ($key, $remote, $port, $proto, $hour, $down, $up)
                ON CONFLICT (app_key, remote, port, protocol, hour) DO UPDATE SET down = down + excluded.down, up = up + excluded.up
                """, "$key", "$remote", "$port", "$proto", "$hour", "$down", "$up");
            foreach (var d in deltas)
                Run(cmd, d.App.Key, d.Remote, (int)d.Port, (int)d.Protocol, hour, d.DownBytes, d.UpBytes);
        });
    }

    /// <summary>
    /// One entry per transaction. The AUTOINCREMENT id records insertion order, which Activity
    /// sorts by.
    /// </summary>
    public void AddActivity(ActivityEntry entry) => Write(tx =>
    {
        using var cmd = Command(tx, "INSERT INTO activity (at, kind, app_key, app_name, message) VALUES ($at, $kind, $key, $name, $msg)",
            "$at", "$kind", "$key", "$name", "$msg");
        Run(cmd, ToUnix(entry.AtUtc), entry.Kind, entry.AppKey, entry.AppName, entry.Message);
    });

    // ---- Reads ------------------------------------------------------------

    public IReadOnlyList<AppUsageTotal> UsageByApp(DateTime fromUtc, DateTime toUtc) => Query(
        """
        SELECT u.app_key, a.exe_path, COALESCE(a.name, u.app_key), SUM(u.down), SUM(u.up)
        FROM usage u LEFT JOIN apps a ON a.key = u.app_key
        WHERE u.hour >= $from AND u.hour < $to
        GROUP BY u.app_key ORDER BY SUM(u.down) + SUM(u.up) DESC
        """,
        r => new AppUsageTotal(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetInt64(4)),
        ("$from", HourOf(fromUtc)), ("$to", HourOfCeiling(toUtc)));

    /// Per-hour totals; pass null appKey for all apps combined.
    public IReadOnlyList<UsageHour> UsageHours(DateTime fromUtc, DateTime toUtc, string? appKey = null) => Query(
        """
        SELECT hour, SUM(down), SUM(up) FROM usage
        WHERE hour >= $from AND hour < $to AND ($app IS NULL OR app_key = $app)
        GROUP BY hour ORDER BY hour
        """,
        r => new UsageHour(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2)),
        ("$from", HourOf(fromUtc)), ("$to", HourOfCeiling(toUtc)), ("$app", appKey));

    public (long Down, long Up) TotalSince(DateTime fromUtc, IReadOnlyCollection<string>? appKeys)
    {
        // An empty collection returns (0, 0) without a query, while null means every app.
        if (appKeys is { Count: 0 }) return (0, 0);
        // Builds one placeholder per key, so keys ["a","b"] give " AND app_key IN ($k0,$k1)" and
        // the values are bound as parameters rather than spliced into the SQL.
        string filter = appKeys is null ? "" : " AND app_key IN (" + string.Join(",", appKeys.Select((_, i) => "$k" + i)) + ")";
        var parameters = new List<(string, object?)> { ("$from", HourOf(fromUtc)) };
        if (appKeys is not null) parameters.AddRange(appKeys.Select((k, i) => ("$k" + i, (object?)k)));
        // COALESCE turns an empty sum into 0, so GetInt64 never meets NULL. There is no upper time
        // bound.
        return Query("SELECT COALESCE(SUM(down), 0), COALESCE(SUM(up), 0) FROM usage WHERE hour >= $from" + filter,
            r => (r.GetInt64(0), r.GetInt64(1)), parameters.ToArray()).Single();
    }

    /// <summary>
    /// Hours are merged per (app, remote, port, protocol), with bytes summed and MAX(hour) turned
    /// into the start time of the latest hour. h.name is null when there is no hosts row or the
    /// stored name is null.
    /// </summary>
    public IReadOnlyList<ConnectionRow> Connections(DateTime fromUtc, string? appKey = null, int limit = 2000) => Query(
        """
        SELECT c.app_key, COALESCE(a.name, c.app_key), c.remote, h.name, c.port, c.protocol, SUM(c.down), SUM(c.up), MAX(c.hour)
        FROM connections c LEFT JOIN apps a ON a.key = c.app_key LEFT JOIN hosts h ON h.ip = c.remote
        WHERE c.hour >= $from AND ($app IS NULL OR c.app_key = $app)
        GROUP BY c.app_key, c.remote, c.port, c.protocol
        ORDER BY SUM(c.down) + SUM(c.up) DESC LIMIT $limit
        """,
        r => new ConnectionRow(r.GetString(0), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3),
            (ushort)r.GetInt32(4), (byte)r.GetInt32(5), r.GetInt64(6), r.GetInt64(7), HourStartUtc(r.GetInt64(8))),
        ("$from", HourOf(fromUtc)), ("$app", appKey), ("$limit", limit));

    /// Remote addresses since the given time that don't have a cached hostname yet.
    public IReadOnlyList<string> UnresolvedRemotes(DateTime sinceUtc, int limit = 50) => Query(
        """
        SELECT DISTINCT c.remote FROM connections c LEFT JOIN hosts h ON h.ip = c.remote
        WHERE c.hour >= $from AND h.ip IS NULL LIMIT $limit
        """,
        r => r.GetString(0),
        ("$from", HourOf(sinceUtc)), ("$limit", limit));

    /// <summary>
    /// Replaces any earlier entry for this ip; a null name is stored as NULL and still marks the ip
    /// as looked up.
    /// </summary>
    public void SetHostName(string ip, string? name, DateTime nowUtc) => Write(tx =>
    {
        using var cmd = Command(tx, "INSERT OR REPLACE INTO hosts (ip, name, resolved_at) VALUES ($ip, $name, $at)",
            "$ip", "$name", "$at");
        Run(cmd, ip, name, ToUnix(nowUtc));
    });

    /// <summary>
    /// Sorted by insertion id, not by at; a null kind returns every kind.
    /// </summary>
    public IReadOnlyList<ActivityEntry> Activity(DateTime fromUtc, string? kind = null, int limit = 2000) => Query(
        """
        SELECT at, kind, app_key, app_name, message FROM activity
        WHERE at >= $from AND ($kind IS NULL OR kind = $kind) ORDER BY id DESC LIMIT $limit
        """,
        r => new ActivityEntry(FromUnix(r.GetInt64(0)), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2),
            r.IsDBNull(3) ? null : r.GetString(3), r.GetString(4)),
        ("$from", ToUnix(fromUtc)), ("$kind", kind), ("$limit", limit));

    /// <summary>
    /// NOCASE sorting folds ASCII letters only.
    /// </summary>
    public IReadOnlyList<AppIdentity> KnownApps() => Query(
        "SELECT key, exe_path, name FROM apps ORDER BY name COLLATE NOCASE",
        r => new AppIdentity(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1), r.GetString(2)));

    // ---- Maintenance --------------------------------------------------------

    public void Prune(DateTime nowUtc)
    {
        // All five deletes share one transaction, so either all of them apply or none do. Usage
        // and connections are cut by hour number, so the bucket that contains the cutoff is kept;
        // activity, hosts and alerts are cut by seconds.
        Write(tx =>
        {
            using var usage = Command(tx, "DELETE FROM usage WHERE hour < $h", "$h");
            Run(usage, HourOf(nowUtc - UsageRetention));

            using var conns = Command(tx, "DELETE FROM connections WHERE hour < $h", "$h");
            Run(conns, HourOf(nowUtc - ConnectionRetention));

            using var activity = Command(tx, "DELETE FROM activity WHERE at < $t", "$t");
            Run(activity, ToUnix(nowUtc - ActivityRetention));

            using var hosts = Command(tx, "DELETE FROM hosts WHERE resolved_at < $t", "$t");
            Run(hosts, ToUnix(nowUtc - ConnectionRetention));

            PruneAlerts(tx, nowUtc);
        });
    }

    public void Dispose()
    {
        // Taking the lock makes Dispose wait for any call that is still in progress.
        lock (_gate) _db.Dispose();
    }

    /// <summary>
    /// The exclusive upper hour for range queries: 12:40 gives 13, so hour 12 is included. Exactly
    /// 12:00 also gives 13.
    /// </summary>
    private static long HourOfCeiling(DateTime utc) => HourOf(utc) + 1;

    /// <summary>
    /// Relabels the value as UTC in the same way as HourOf, and drops fractions of a second.
    /// </summary>
    private static long ToUnix(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc))
        .ToUnixTimeSeconds();

    /// <summary>
    /// Returns a DateTime whose Kind is Utc.
    /// </summary>
    private static DateTime FromUnix(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;

    // ---- Plumbing ----------------------------------------------------------

    private void Execute(string sql)
    {
        // Runs a script that may hold several statements, without a transaction; only the schema
        // setup uses it.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }

    private void Write(Action<SqliteTransaction> work)
    {
        // If work throws, Commit is skipped, and disposing the transaction rolls back everything
        // the callback wrote. The callback runs under the lock, so Command and Run need no lock of
        // their own.
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            work(tx);
            tx.Commit();
        }
    }

    /// <summary>
    /// Not locked itself, so it is only used inside a Write callback. Parameters are added in the
    /// order of names, and Run later fills them by that index. The caller disposes the command.
    /// </summary>
    private SqliteCommand Command(SqliteTransaction tx, string sql, params string[] names)
    {
        var cmd = _db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var name in names) cmd.Parameters.Add(new SqliteParameter { ParameterName = name });
        return cmd;
    }

    private static void Run(SqliteCommand cmd, params object?[] values)
    {
        // Values must follow the order of the names given to Command. Calling this again reuses
        // the command, which is how the loops insert many rows. null becomes DBNull.
        for (int i = 0; i < values.Length; i++) cmd.Parameters[i].Value = values[i] ?? DBNull.Value;
        cmd.ExecuteNonQuery();
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] parameters)
    {
        // Every row is mapped and stored before the lock is released, so no reader stays open
        // outside the lock. The command carries no transaction, so it is not called from inside a
        // Write callback.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using var reader = cmd.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read()) rows.Add(map(reader));
            return rows;
        }
    }
}
