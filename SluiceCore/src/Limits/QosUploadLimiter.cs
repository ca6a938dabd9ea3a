/*
 * Keeps one QoS policy per upload-limited executable in the active policy store. Apply removes the
 * policies that are no longer wanted and creates the missing ones; a failure is kept in Error.
 * Every policy it owns carries the same name prefix, so RemoveAll finds them after a crash too.
 */
namespace Sluice.Core.Limits;

/// <summary>Per-app upload caps as Windows QoS throttle policies.</summary>
public sealed class QosUploadLimiter(IQosPolicyStore store)
{
    /// <summary>The store Windows enforces at once and forgets at restart.</summary>
    public const string Store = "ActiveStore";
    public const string Prefix = "Sluice ";

    /// <summary>The policy name per executable path, with the rate it was created at.</summary>
    private readonly Dictionary<string, (string Name, long Rate)> _applied = new(StringComparer.OrdinalIgnoreCase);

    public string? Error { get; private set; }

    public void Apply(IReadOnlyList<UploadLimit> limits)
    {
        try
        {
            var wanted = limits.GroupBy(l => l.ExePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Min(l => l.BytesPerSecond), StringComparer.OrdinalIgnoreCase);
            foreach (var (path, policy) in _applied.ToList())
            {
                if (wanted.TryGetValue(path, out var rate) && rate == policy.Rate) continue;
                store.Remove(Store, policy.Name);
                _applied.Remove(path);
            }
            foreach (var (path, rate) in wanted.Where(w => !_applied.ContainsKey(w.Key)))
            {
                var name = Prefix + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(path.ToLowerInvariant())))[..16];
                store.Create(Store, name, path, (ulong)Math.Max(0, rate) * 8);
                _applied[path] = (name, rate);
            }
            Error = null;
        }
        catch (Exception ex) { Error = "Couldn't set upload limits: " + ex.Message; }
    }

    public void RemoveAll()
    {
        try { RemoveAll(store); Error = null; }
        catch (Exception ex) { Error = "Couldn't remove upload limits: " + ex.Message; }
        _applied.Clear();
    }

    /// <summary>Removes every policy this program made, tracked or not.</summary>
    public static void RemoveAll(IQosPolicyStore store)
    {
        foreach (var name in store.Names(Store).Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)).Distinct())
            store.Remove(Store, name);
    }
}
