namespace Sluice.ViewModels;

/// <summary>What one flyout row is about: an app's own row or a group's row.</summary>
public abstract class FlyoutItem : Observable
{
    /// <summary>The app key, or the group's key for a group row.</summary>
    public string Key { get; protected init; } = "";
}
