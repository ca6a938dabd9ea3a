/*
 * Orders the three strengths of priority mode from light to strong.
 */
namespace Sluice.Core.Limits;

/// <summary>How strongly priority mode favours the named apps.</summary>
public enum PriorityStrength
{
    Light,
    Balanced,
    Strong,
}
