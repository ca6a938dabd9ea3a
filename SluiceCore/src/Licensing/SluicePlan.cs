/*
 * Names the two plans a licence can be for: yearly or lifetime.
 */
namespace Sluice.Core.Licensing;

public enum SluicePlan
{
    Yearly,
    Lifetime,
}
