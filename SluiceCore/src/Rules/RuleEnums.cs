/*
 * Names the periods a data cap can count over and the three kinds of rule.
 */
namespace Sluice.Core.Rules;

/// <summary>The period a data cap counts over.</summary>
public enum CapPeriod
{
    Day,
    Week,
    Month,
}

/// <summary>What a rule does.</summary>
public enum RuleKind
{
    Schedule,
    Priority,
    DataCap,
}
