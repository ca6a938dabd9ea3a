/*
 * Abstracts where the trial record is kept. Read returns the record or null, and separately
 * reports through tampered whether stored data failed verification. Write stores a record.
 */
namespace Sluice.Core.Licensing;

/// <summary>
/// Where the trial record is kept. The signing key and checks stay elsewhere -
/// this is purely about where the bytes live - so the registry value and a
/// test's in-memory fake can be swapped without rewriting any of the tamper
/// logic.
/// </summary>
public interface ITrialStore
{
    /// <param name="tampered">True if something was there but failed verification - distinct from "never written".</param>
    TrialRecord? Read(out bool tampered);

    void Write(TrialRecord record);
}
