/*
 * Names stored remote addresses by reverse DNS. ResolvePendingAsync asks the database for at most
 * 50 addresses due for a lookup and resolves them one after another. It writes each result back
 * with the time of the attempt, storing null when no name was found. Each lookup runs under a
 * three-second timeout linked to the caller's cancellation, and any exception becomes a null name.
 */
using System.Net;

namespace Sluice.Core.Storage;

/// <summary>
/// The reverse DNS lookup that gives a remote address a name.
///
/// Two rules. One lookup failure never takes the others down: a raw address with no
/// name is a perfectly good row, not an error. And each lookup has a timeout short
/// enough that a dead network cannot wedge the loop behind it.
/// </summary>
public static class HostNameResolver
{
    /// <summary>How long one lookup may take before it is abandoned until the next pass.</summary>
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Resolves up to 50 remote addresses that have no name yet, or whose last attempt is
    /// older than a day. Safe to call when the network is gone: everything it cannot name
    /// is stored as nameless, and tried again later.
    /// </summary>
    public static async Task ResolvePendingAsync(SluiceDatabase db, CancellationToken cancel = default)
    {
        // Addresses tried within the last day are left alone.
        foreach (var address in db.UnresolvedRemotes(DateTime.UtcNow.AddDays(-1), 50))
        {
            // Cancellation is checked between addresses. An address cut off mid-lookup still has a
            // null name written for it.
            if (cancel.IsCancellationRequested)
            {
                return;
            }
            // The attempt time is written even when the name is null, so a later call's one-day
            // cutoff can skip it.
            db.SetHostName(address, await LookupAsync(address, cancel), DateTime.UtcNow);
        }
    }

    private static async Task<string?> LookupAsync(string address, CancellationToken cancel)
    {
        // Anything that is not a literal address has no reverse entry to look up.
        if (!IPAddress.TryParse(address, out var ip))
        {
            return null;
        }

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(LookupTimeout);
            // The linked source ends the wait on whichever comes first, the caller's cancellation
            // or the three-second timer.
            var entry = await Dns.GetHostEntryAsync(ip.ToString(), timeout.Token);
            // Windows hands back the address itself when it has no PTR record.
            return string.IsNullOrWhiteSpace(entry.HostName) || entry.HostName == address ? null : entry.HostName;
        }
        catch (Exception)
        {
            // No answer, a slow answer, or the network is down: all of these are fine,
            // and the next pass will ask again.
            return null;
        }
    }
}
