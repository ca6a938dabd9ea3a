/*
 * Lists, creates and deletes Windows QoS policies through the MSFT_NetQosPolicySettingData WMI
 * class, naming the target policy store as a context value on each operation. Names and Remove
 * both start from Policies, which loads every instance in the store into a list and leaves
 * disposing them to the caller. Create builds one new instance from the class and writes it once.
 */
using System.Management;
using Sluice.Core.Limits;

namespace Sluice.Core.Os;

/// <summary>
/// The production store, over the in-box WMI provider.
/// </summary>
/// <remarks>
/// The class <c>MSFT_NetQosPolicySettingData</c> lives in <c>root\StandardCimv2</c>; the
/// store a call works on is passed as the <c>PolicyStore</c> context value.
/// </remarks>
public sealed class WmiQosPolicyStore : IQosPolicyStore
{
    private const string ClassName = "MSFT_NetQosPolicySettingData";

    private static readonly ManagementScope Scope = new(@"\\.\root\StandardCimv2");

    /// <summary>
    /// A new collection is built for each call, so each operation names its own store.
    /// </summary>
    private static ManagementNamedValueCollection Context(string store)
    {
        var context = new ManagementNamedValueCollection();
        context.Add("PolicyStore", store);
        return context;
    }

    private static List<ManagementObject> Policies(string store)
    {
        using var klass = new ManagementClass(
            Scope, new ManagementPath(ClassName), null);

        var options = new System.Management.EnumerationOptions
        {
            Context = Context(store),

            // Gathered up front, so the whole list is read before it is returned.
            ReturnImmediately = false,
        };

        // The caller owns every returned object and must dispose it, as Names and Remove do in
        // their finally blocks.
        using var instances = klass.GetInstances(options);
        return instances
            .Cast<ManagementObject>()
            .ToList();
    }

    public IReadOnlyList<string> Names(string store)
    {
        var policies = Policies(store);
        try
        {
            // Instances whose Name is missing or not a string are dropped rather than returned as
            // null.
            return policies
                .Select(p => p["Name"] as string)
                .OfType<string>()
                .ToList();
        }
        finally
        {
            policies.ForEach(p => p.Dispose());
        }
    }

    public void Create(string store, string name, string appPath, ulong bitsPerSecond)
    {
        using var klass = new ManagementClass(
            Scope, new ManagementPath(ClassName), null);
        using var policy = klass.CreateInstance();

        // Bits per second, not bytes. Passed straight through.
        policy["Name"] = name;
        policy["AppPathNameMatchCondition"] = appPath;
        policy["ThrottleRateAction"] = bitsPerSecond;

        policy.Put(new PutOptions
        {
            Context = Context(store),

            // Create-only: fails where the name already exists.
            Type = PutType.CreateOnly,
        });
    }

    public void Remove(string store, string name)
    {
        // `Delete` is an instance method, so the only route is through instances.
        var policies = Policies(store);
        try
        {
            // Every instance carrying the name, attempted rather than stopping at the
            // first failure -- WMI has no batch form. The first failure is thrown only
            // when nothing was removed.
            Exception? cause = null;
            int removed = 0;

            // Names match without regard to case, so removing "Game" also deletes a policy named
            // "GAME".
            foreach (var policy in policies.Where(p =>
                         string.Equals(p["Name"] as string, name,
                             StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    policy.Delete(new DeleteOptions { Context = Context(store) });
                    removed++;
                }
                catch (Exception ex)
                {
                    cause ??= ex;
                }
            }

            // With three matches of which one fails, two are removed and the method returns
            // quietly; if all three fail, the first error is rethrown; with no match at all, it
            // returns without error.
            if (cause is not null && removed == 0)
            {
                throw cause;
            }
        }
        finally
        {
            policies.ForEach(p => p.Dispose());
        }
    }
}
