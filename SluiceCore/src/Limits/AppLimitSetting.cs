namespace Sluice.Core.Limits;

/// <summary>One app's usual ceiling: the app, and the ladder step it is held to.</summary>
public sealed class AppLimitSetting
{
    public string Key { get; set; } = "";
    public string? ExePath { get; set; }
    public string DisplayName { get; set; } = "";

    /// <summary>A step of <see cref="LimitSteps"/>; <see cref="LimitSteps.Unlimited"/> means no ceiling.</summary>
    public int Step { get; set; } = LimitSteps.Unlimited;
}
