/*
 * Describes one pool's rate and its app keys; with KeysAreExempt an empty key set covers every
 * app.
 */
namespace Sluice.Core.Limits;

/// One pool of bytes per second shared by a set of apps — or, when the keys are exempt, by every app but those.
public sealed record SharedBudget(string Id, long BytesPerSecond, IReadOnlySet<string> Keys, bool KeysAreExempt = false)
{
    public bool Covers(string appKey) => KeysAreExempt ? !Keys.Contains(appKey) : Keys.Contains(appKey);
}
