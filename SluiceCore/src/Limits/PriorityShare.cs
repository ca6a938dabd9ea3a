namespace Sluice.Core.Limits;

/// <summary>
/// The priority apps and the share each other app is held to, down and up.
/// </summary>
public sealed record PriorityShare(
    IReadOnlySet<string> PriorityKeys,
    long DownBytesPerSecond,
    long UpBytesPerSecond)
{
    /// <summary>
    /// A stable identity for this plan, insensitive to the order the names are listed in.
    /// </summary>
    public string Signature =>
        $"{string.Join(",", PriorityKeys.Order())}" +
        $"|{DownBytesPerSecond}|{UpBytesPerSecond}";
}
