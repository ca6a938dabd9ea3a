using System;

namespace Sluice.Core.Storage;

/// <summary>
/// Cryptographic + structural fingerprint of a file.
/// </summary>
public sealed record FileFingerprint(
    string Path,
    string Sha256,
    long Size,
    DateTime WriteTimeUtc,
    string Signer);
