/*
 * Holds a named, identified list of apps that share one preset step; membership is a match on app
 * key.
 */
using Sluice.Core.Rules;

namespace Sluice.Core.Limits;

/// A user-made group of apps that share one preset between them.
public sealed class AppGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<AppRef> Apps { get; set; } = new();

    /// The shared preset.
    public int Step { get; set; } = LimitSteps.Unlimited;

    public bool Contains(string appKey) => Apps.Any(a => a.Key == appKey);
}
