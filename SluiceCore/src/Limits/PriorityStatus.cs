/*
 * Holds one planning result: the share in force if any, the priority apps running, a state and
 * text for the user, with None meaning no priority apps.
 */
using Sluice.Core.Rules;

namespace Sluice.Core.Limits;

public sealed record PriorityStatus(
    PriorityShare? Share,
    IReadOnlyList<AppRef> Running,
    PriorityState State,
    string Text)
{
    /// <summary>
    /// Whether a share is being held for running priority apps.
    /// </summary>
    public bool InForce => Share is not null;

    public static PriorityStatus None { get; } = new(
        Share: null,
        Running: Array.Empty<AppRef>(),
        State: PriorityState.NoApps,
        Text: "No apps are prioritised yet.");
}
