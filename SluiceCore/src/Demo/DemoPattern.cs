/*
 * Names the three kinds of day that demo traffic can imitate.
 */
namespace Sluice.Core.Demo;

/// <summary>The kind of day the demo traffic imitates.</summary>
public enum DemoPattern
{
    Work,
    Leisure,
    Background,
}
