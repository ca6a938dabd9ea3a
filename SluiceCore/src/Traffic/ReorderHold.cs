namespace Sluice.Core.Traffic;

/// <summary>
/// When the rows of a list may be put back in their measured order.
///
/// A pointer pressed over a row is its drag, and a menu open on a row is a right-click in
/// progress: either one means the row under it must stay put, or the item the user reached
/// for slides away as they reach it.
///
/// A pointer resting over the list also holds it for a moment after its last move.
/// </summary>
public static class ReorderHold
{
    /// <summary>
    /// How long after its last move a pointer over the list still holds the rows in place.
    /// </summary>
    public static readonly TimeSpan AfterMove = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Whether the rows must stay in place now: while a pointer is pressed, while a menu is
    /// open, or shortly after the pointer last moved over the list.
    /// </summary>
    public static bool Holds(bool pointerPressed, bool menuOpen, bool pointerOnList, DateTime lastPointerMoveUtc, DateTime nowUtc)
        => pointerPressed || menuOpen || (pointerOnList && nowUtc - lastPointerMoveUtc < AfterMove);
}
