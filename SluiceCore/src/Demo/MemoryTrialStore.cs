/*
 * Keeps a trial record in memory: the constructor seeds it, Write replaces it, and Read returns it
 * with tampering always reported as false.
 */
using Sluice.Core.Licensing;

namespace Sluice.Core.Demo;

/// <summary>Trial record kept in memory for demo mode, so the real one is never read or written.</summary>
public sealed class MemoryTrialStore : ITrialStore
{
    private TrialRecord _record;

    public MemoryTrialStore(TrialRecord record) => _record = record;

    public TrialRecord Read(out bool tampered)
    {
        tampered = false;
        return _record;
    }

    public void Write(TrialRecord record) => _record = record;
}
