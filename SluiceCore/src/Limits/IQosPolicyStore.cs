/*
 * Wraps listing, creating and removing QoS policies, with each call naming the policy store it
 * acts on.
 */
namespace Sluice.Core.Limits;

/// <summary>
/// Every QoS policy read and write goes through here, so a test can swap in
/// a recorder instead of needing an elevated process to observe anything
/// real.
/// </summary>
public interface IQosPolicyStore
{
    /// <summary>Every Sluice policy name that has a copy, in the given store.</summary>
    IReadOnlyList<string> Names(string store);

    /// <summary>
    /// The rate is in bits per second, so a byte rate must be multiplied by 8; 1,000 bytes per
    /// second is 8,000.
    /// </summary>
    void Create(string store, string name, string appPath, ulong bitsPerSecond);

    void Remove(string store, string name);
}
