/*
 * Chooses whether rates are shown in bytes or in bits.
 */
namespace Sluice.Core.Traffic;

/// <summary>Whether rates are shown in bytes or bits.</summary>
public enum RateUnit
{
    Bytes,
    Bits,
}
