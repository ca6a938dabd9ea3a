/*
 * Holds the settings of one speed rule as plain settable properties, keeping the data cap in
 * gigabytes and working out its byte count each time it is read.
 */
namespace Sluice.Core.Rules;

public sealed class RuleSetting
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "Speed control";
    public bool Enabled { get; set; }
    public RuleKind Kind { get; set; } = RuleKind.Schedule;
    public bool AllApps { get; set; } = false;
    public List<AppRef> Apps { get; set; } = new();
    public int Step { get; set; }
    public List<DayOfWeek> Days { get; set; } = [];
    public int StartMinute { get; set; }
    public int EndMinute { get; set; }
    public List<AppRef> TriggerApps { get; set; } = new();
    public double CapGigabytes { get; set; } = 1;
    public CapPeriod Period { get; set; } = CapPeriod.Day;

    /// <summary>
    /// Uses binary gigabytes: the default of 1 gives 1 × 1024³ = 1,073,741,824 bytes, and the cast
    /// to long drops any fraction of a byte.
    /// </summary>
    public long CapBytes => (long)(CapGigabytes * 1024 * 1024 * 1024);
}
